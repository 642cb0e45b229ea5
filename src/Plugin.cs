/*
 * Sets up the mod: it binds its settings, turns the two key names into key codes, registers its
 * injected component types, applies Harmony patches and logs diagnostic probes. Settings reload
 * while the game runs along two routes. One is a file poll, where PollConfigReload compares size
 * and write time through ConfigReloadGate and calls ConfigFile.Reload. The other is the
 * ConfigReloaded event, and both routes end in ApplyReloadedConfig. The patch classes at the end
 * pass game lifecycle calls to SlotRegistry, attach a PlacementController to the local player, and
 * skip or trim vanilla interaction while VanillaInteractionGuard reports that it should block.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using SelroTra.DropItemEverywhere;

[BepInPlugin("SelroTra.DropItemEverywhere", "DropItemEverywhere", "1.0.7")]
public sealed class Plugin : BasePlugin
{
    /// <summary>
    /// Assigned first in Load, before anything that can log; the shared helpers use it with
    /// null-conditional calls so that logging before Load does nothing.
    /// </summary>
    internal static ManualLogSource Logger;
    /// <summary>
    /// Set during Load and read by the static poll and diagnostics; while it is null,
    /// PollConfigReload returns at once and SafeConfigPath reports "&lt;no config&gt;".
    /// </summary>
    internal static Plugin Instance;
    /// <summary>
    /// Holds a key name, not a key code; ApplyKeyBindings resolves it into DropItemKeys.Container,
    /// and that resolved copy is what the rest of the mod compares against.
    /// </summary>
    internal static ConfigEntry<string> ContainerKey;
    /// <summary>
    /// Key name resolved into DropItemKeys.Place the same way as ContainerKey.
    /// </summary>
    internal static ConfigEntry<string> PlaceKey;
    internal static ConfigEntry<float> ContainerHoldSeconds;
    internal static ConfigEntry<float> PlaceHoldSeconds;
    internal static ConfigEntry<float> ContainerReachMeters;
    internal static ConfigEntry<float> SurfaceReachMeters;
    internal static ConfigEntry<float> SurfaceOffsetMeters;
    internal static ConfigEntry<float> ClearanceSearchMeters;
    /// <summary>
    /// Gates Diag output; while this entry is still null, before binding, Diag logs anyway.
    /// </summary>
    internal static ConfigEntry<bool> VerboseLogging;
    internal static ConfigEntry<bool> ShowGhostPreview;
    internal static ConfigEntry<bool> ShowProgressBar;
    internal static ConfigEntry<bool> EnableSurfacePlacement;

    /// <summary>
    /// Set true just before ConfigFile.Reload; if the ConfigReloaded event fires during that call
    /// it clears the flag, so the settings are applied exactly once whether or not the event fires.
    /// </summary>
    private bool _configReloadPendingApply;

    /// <summary>
    /// Decides when a poll is due, whether the file stamp changed and whether a failure is logged;
    /// this class only feeds it stamps and outcomes.
    /// </summary>
    private readonly ConfigReloadGate _configGate = new ConfigReloadGate();

    /// <summary>
    /// Samples the settings file's existence, byte length and UTC write ticks; a missing config,
    /// empty path, absent file or any I/O exception all give the default stamp (Exists false, 0,
    /// 0).
    /// </summary>
    private static ConfigFileStamp ReadConfigStamp(Plugin plugin)
    {
        try
        {
            string path = plugin.Config == null ? null : plugin.Config.ConfigFilePath;
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
            {
                return default;
            }

            System.IO.FileInfo info = new System.IO.FileInfo(path);
            return new ConfigFileStamp(true, info.Length, info.LastWriteTimeUtc.Ticks);
        }
        catch (Exception)
        {
            return default;
        }
    }

    /// <summary>
    /// Writes a "[DIAG]" info line unless VerboseLogging exists and is false.
    /// </summary>
    internal static void Diag(string message)
    {
        if (VerboseLogging != null && !VerboseLogging.Value)
        {
            return;
        }

        Logger?.LogInfo("[DIAG] " + message);
    }

    /// <summary>
    /// Order matters here: Logger is set before any binding can log, and Instance before
    /// SubscribeConfigReload, whose Diag call reads the path through Instance. The injected types
    /// are registered before UiProbeRunner is added as a component.
    /// </summary>
    public override void Load()
    {
        Logger = Log;
        ContainerKey = Config.Bind(
            "Keys",
            "ContainerKey",
            "E",
            "Key that stores the carried resource pack/consumable into an empty slot of the container in reach. Hold it for ContainerHoldSeconds. Uses raw keyboard state, so it works even if the game's Use action is rebound.");
        PlaceKey = Config.Bind(
            "Keys",
            "PlaceKey",
            "G",
            "Key that puts the carried resource pack/consumable down on the surface you are looking at. Hold it for PlaceHoldSeconds. Kept off the Interact/Use key so it can never collide with using the pack.");
        ContainerHoldSeconds = Config.Bind(
            "Interaction",
            "ContainerHoldSeconds",
            0.4f,
            "Seconds the ContainerKey must be held to store the carried item into a container slot. 0 stores immediately on press. A one-frame key dropout never resets the hold; the action is only cancelled after the key stays up for a quarter second.");
        PlaceHoldSeconds = Config.Bind(
            "Interaction",
            "PlaceHoldSeconds",
            0.25f,
            "Seconds the PlaceKey must be held to place the carried item on a surface.");
        ContainerReachMeters = Config.Bind(
            "Interaction",
            "ContainerReachMeters",
            2f,
            "Maximum distance at which a container slot can be targeted.");
        SurfaceReachMeters = Config.Bind(
            "Placement",
            "SurfaceReachMeters",
            3f,
            "Maximum ray distance for placing the carried item on a world surface.");
        SurfaceOffsetMeters = Config.Bind(
            "Placement",
            "SurfaceOffsetMeters",
            0.10f,
            "Minimum lift along the hit normal before the item is spawned. The placement probe then steps further out along the normal until the item's own bounds no longer overlap world geometry, which is what keeps items from clipping into small containers.");
        ClearanceSearchMeters = Config.Bind(
            "Placement",
            "ClearanceSearchMeters",
            1f,
            "Maximum distance searched along the hit normal for a position where the carried item does not overlap world geometry. Covers putting an item down on top of a small locker/box.");
        EnableSurfacePlacement = Config.Bind(
            "Placement",
            "EnableSurfacePlacement",
            false,
            "Off by default. While false the placement key does nothing at all - no prompt, no preview, no placement. Set it to true to enable putting the carried item down on a surface with the placement key.");
        ShowGhostPreview = Config.Bind(
            "Feedback",
            "ShowGhostPreview",
            true,
            "Draw a semi-transparent silhouette of the carried item where it is about to be stored or placed.");
        ShowProgressBar = Config.Bind(
            "Feedback",
            "ShowProgressBar",
            true,
            "Show the vanilla interaction prompt and its hold timer bar while storing or placing.");
        VerboseLogging = Config.Bind(
            "Diagnostics",
            "VerboseLogging",
            true,
            "Write placement/container diagnostics to the BepInEx log. Set to false once the mod behaves as expected.");
        // Key bindings are resolved only after every entry is bound, because ApplyKeyBindings
        // reads ContainerKey and PlaceKey.
        Instance = this;
        ApplyKeyBindings();
        SubscribeConfigReload();
        Il2CppInterop.Runtime.Injection.ClassInjector.RegisterTypeInIl2Cpp<ResourceContainerSlot>();
        Il2CppInterop.Runtime.Injection.ClassInjector.RegisterTypeInIl2Cpp<PlacementController>();
        Il2CppInterop.Runtime.Injection.ClassInjector.RegisterTypeInIl2Cpp<UiProbeRunner>();
        AddComponent<UiProbeRunner>();

        // A PatchAll failure is logged but does not stop loading; ReportPatchState then shows per
        // method which patches actually took.
        var harmony = new Harmony("SelroTra.DropItemEverywhere");
        try
        {
            harmony.PatchAll();
        }
        catch (Exception exception)
        {
            Logger.LogError("Harmony PatchAll failed: " + exception);
        }

        ReportUiProbe("load");
        ReportPatchState();

        Logger.LogInfo(
            $"{"DropItemEverywhere"} {"1.0.7"} loaded;" +
            $" container storage key={DropItemKeys.Container}, surface placement key={DropItemKeys.Place}," +
            $" surface placement={(EnableSurfacePlacement.Value ? "enabled" : "disabled by config")}.");
    }

    /// <summary>
    /// Each key name is resolved with the currently held key code as the fallback, so an
    /// unrecognised name keeps whatever key was in effect: the built-in default at load, or the
    /// last good value after a reload.
    /// </summary>
    private void ApplyKeyBindings()
    {
        DropItemKeys.Container = (UnityEngine.KeyCode)DropPolicy.ResolveKeyCode(ContainerKey.Value, (int)DropItemKeys.Container, out bool containerOk);
        if (!containerOk)
        {
            Logger.LogWarning(
                $"ContainerKey '{ContainerKey.Value}' is not a recognised key name; keeping {(int)DropItemKeys.Container} ({DropItemKeys.Container}).");
        }

        DropItemKeys.Place = (UnityEngine.KeyCode)DropPolicy.ResolveKeyCode(PlaceKey.Value, (int)DropItemKeys.Place, out bool placeOk);
        if (!placeOk)
        {
            Logger.LogWarning(
                $"PlaceKey '{PlaceKey.Value}' is not a recognised key name; keeping {(int)DropItemKeys.Place} ({DropItemKeys.Place}).");
        }
    }

    /// <summary>
    /// The event handler and the file poll both lead to ApplyReloadedConfig; if subscribing throws,
    /// only the poll remains.
    /// </summary>
    private void SubscribeConfigReload()
    {
        try
        {
            Config.ConfigReloaded += OnConfigReloaded;
            Diag($"config hot reload armed: polling '{SafeConfigPath()}' every {0.5f:F1}s and listening to ConfigFile.ConfigReloaded.");
        }
        catch (Exception exception)
        {
            // The poll alone is still enough: it calls ConfigFile.Reload() itself and the event is only a
            // second way to learn the same thing on a release that fires it.
            Logger.LogWarning("ConfigFile.ConfigReloaded could not be subscribed; the file poll still applies config changes: " + exception);
        }

        // Hands the gate the stamp taken now, so later polls have a starting value to compare
        // against.
        ConfigFileStamp stamp = ReadConfigStamp(this);
        _configGate.Prime(stamp.Exists, stamp.Length, stamp.WriteTicks);
    }

    /// <summary>
    /// Static entry for periodic polling; it returns quietly before Load has run, and any exception
    /// from the check or reload goes to ReportConfigReloadFailure instead of propagating to the
    /// caller.
    /// </summary>
    internal static void PollConfigReload()
    {
        Plugin plugin = Instance;
        if (plugin == null || plugin.Config == null)
        {
            return;
        }

        try
        {
            // Timing uses unscaled real time, so the poll interval does not depend on the game's
            // time scale.
            if (!plugin._configGate.IsPollDue(UnityEngine.Time.realtimeSinceStartup))
            {
                return;
            }

            ConfigFileStamp stamp = ReadConfigStamp(plugin);
            if (!plugin._configGate.ShouldReload(stamp.Exists, stamp.Length, stamp.WriteTicks))
            {
                return;
            }

            plugin.ReloadConfigFile();
        }
        catch (Exception exception)
        {
            plugin.ReportConfigReloadFailure(exception);
        }
    }

    /// <summary>
    /// Reloads the file and applies the result only if the ConfigReloaded handler did not already
    /// do so during the Reload call; it returns false after a reload exception, leaving the
    /// previous values and key codes in effect.
    /// </summary>
    private bool ReloadConfigFile()
    {
        _configReloadPendingApply = true;
        try
        {
            Config.Reload();
        }
        catch (Exception exception)
        {
            // Cleared on failure so a later stray event or reload starts from a clean flag.
            _configReloadPendingApply = false;
            ReportConfigReloadFailure(exception);
            return false;
        }

        if (_configReloadPendingApply)
        {
            _configReloadPendingApply = false;
            ApplyReloadedConfig();
        }

        return true;
    }

    /// <summary>
    /// Also reached when something else reloads the config; clearing the flag stops
    /// ReloadConfigFile from applying the same reload a second time.
    /// </summary>
    private void OnConfigReloaded(object sender, EventArgs e)
    {
        _configReloadPendingApply = false;
        ApplyReloadedConfig();
    }

    /// <summary>
    /// Only the key codes are copied out of the entries here; the other settings are not cached in
    /// this class.
    /// </summary>
    private void ApplyReloadedConfig()
    {
        ApplyKeyBindings();

        // Re-sample after applying so a file whose length/timestamp moved without changing any value
        // is not reloaded again every cycle.
        ConfigFileStamp stamp = ReadConfigStamp(this);
        _configGate.OnReloadSucceeded(stamp.Exists, stamp.Length, stamp.WriteTicks);

        // Written through Logger rather than Diag, so a reload is reported even when
        // VerboseLogging is false.
        Logger?.LogInfo("[DIAG] config reloaded: " + DescribeConfigValues());
    }

    /// <summary>
    /// The gate's return value decides whether this failure is logged; when it returns false
    /// nothing is written.
    /// </summary>
    private void ReportConfigReloadFailure(Exception exception)
    {
        if (!_configGate.OnReloadFailed())
        {
            return;
        }

        Logger?.LogError("[DIAG] config reload failed; the values that were already in effect stay and the next poll retries: " + exception);
    }

    /// <summary>
    /// One-line dump of every setting, showing each key name next to the numeric and named key code
    /// it resolved to, so a bad key name can be seen in the log.
    /// </summary>
    private static string DescribeConfigValues()
    {
        return
            $"containerKey={ContainerKey.Value}({(int)DropItemKeys.Container} {DropItemKeys.Container})" +
            $" placeKey={PlaceKey.Value}({(int)DropItemKeys.Place} {DropItemKeys.Place})" +
            $" containerHold={ContainerHoldSeconds.Value:F2}s placeHold={PlaceHoldSeconds.Value:F2}s" +
            $" containerReach={ContainerReachMeters.Value:F2}m surfaceReach={SurfaceReachMeters.Value:F2}m" +
            $" surfaceOffset={SurfaceOffsetMeters.Value:F2}m clearanceSearch={ClearanceSearchMeters.Value:F2}m" +
            $" surfacePlacement={EnableSurfacePlacement.Value} ghostPreview={ShowGhostPreview.Value}" +
            $" progressBar={ShowProgressBar.Value} verboseLogging={VerboseLogging.Value}.";
    }

    private static string SafeConfigPath()
    {
        // Diagnostics only; must never be the thing that throws out of the update loop.
        Plugin plugin = Instance;
        try
        {
            return plugin == null || plugin.Config == null ? "<no config>" : plugin.Config.ConfigFilePath;
        }
        catch (Exception exception)
        {
            return "<" + exception.GetType().Name + ">";
        }
    }

    /// <summary>
    /// Reports, for each patched game method, whether reflection found it and how many prefixes and
    /// postfixes Harmony holds on it, then samples the engine's key state for both keys; all of
    /// this goes through Diag, so nothing is printed when VerboseLogging is false.
    /// </summary>
    private static void ReportPatchState()
    {
        try
        {
            Diag(
                "patch state: " +
                PatchState("container.Setup", AccessTools.Method(typeof(LevelGeneration.LG_WeakResourceContainer), "Setup")) +
                " | " +
                PatchState("pickup.Setup", AccessTools.Method(typeof(LevelGeneration.LG_PickupItem_Sync), "Setup")) +
                " | " +
                PatchState("pickup.OnStateChange", AccessTools.Method(typeof(LevelGeneration.LG_PickupItem_Sync), "OnStateChange")) +
                " | " +
                PatchState("storage.SpawnContent", AccessTools.Method(typeof(LevelGeneration.LG_ResourceContainer_Storage), "SpawnContent")) +
                " | " +
                PatchState("player.Setup", AccessTools.Method(typeof(Player.LocalPlayerAgent), "Setup")) +
                " | " +
                PatchState("playerInteraction.UpdateWorldInteractions", AccessTools.Method(typeof(PlayerInteraction), "UpdateWorldInteractions")) +
                " | " +
                PatchState("pack.UpdateInteraction", AccessTools.Method(typeof(Gear.ResourcePackFirstPerson), "UpdateInteraction")) +
                " | " +
                PatchState("syncManager.OnRecallDone", AccessTools.Method(typeof(SNetwork.SNet_SyncManager), "OnRecallDone")));
        }
        catch (Exception exception)
        {
            Logger.LogError("Failed to report patch state: " + exception);
        }

        // Kept outside the try so the input probe is still logged when the patch report throws.
        Diag("engine input probe: GetKey reachable=" + DropItemKeys.Probe()
            + $" container({DropItemKeys.Container})={DropItemKeys.IsHeld(DropItemKeys.Container)}"
            + $" place({DropItemKeys.Place})={DropItemKeys.IsHeld(DropItemKeys.Place)}");
    }

    /// <summary>
    /// A null method yields "=missing"; Harmony returns null patch info for a method with no
    /// patches, which gives "=unpatched"; otherwise the result looks like "name=pre:1,post:0".
    /// </summary>
    private static string PatchState(string name, System.Reflection.MethodBase method)
    {
        if (method == null)
        {
            return name + "=missing";
        }

        Patches patches = Harmony.GetPatchInfo(method);
        return patches == null
            ? name + "=unpatched"
            : name + $"=pre:{patches.Prefixes.Count},post:{patches.Postfixes.Count}";
    }

    /// <summary>
    /// Logs whether the game's interaction layer, two localized strings, the preview prefab list
    /// and the Use binding can be reached at the given stage; each probe catches its own exception
    /// and reports the exception's type name instead.
    /// </summary>
    internal static void ReportUiProbe(string stage)
    {
        try
        {
            string layerState = "unavailable";
            // Separate try so a throw from the layer lookup still leaves the text, prefab and
            // binding fields in the log line.
            try
            {
                layerState = GuiManager.InteractionLayer == null ? "null" : "present";
            }
            catch (Exception exception)
            {
                layerState = "<" + exception.GetType().Name + ">";
            }

            Diag(
                $"ui probe ({stage}): interactionLayer={layerState} dropText='{ProbeText(864u)}'" +
                $" buttonText='{ProbeText(827u)}'" +
                $" previewPrefabs={ProbePreviewPrefabs()} useBinding='{ProbeBinding()}'");
        }
        catch (Exception exception)
        {
            Logger.LogError("UI probe (" + stage + ") failed: " + exception);
        }
    }

    /// <summary>
    /// Null or empty text shows as "&lt;empty&gt;", which keeps it apart from a lookup that threw.
    /// </summary>
    private static string ProbeText(uint textId)
    {
        try
        {
            string value = Localization.Text.Get(textId);
            return string.IsNullOrEmpty(value) ? "<empty>" : value;
        }
        catch (Exception exception)
        {
            return "<" + exception.GetType().Name + ">";
        }
    }

    private static string ProbeBinding()
    {
        try
        {
            string value = InputMapper.GetBindingName(InputAction.Use);
            return string.IsNullOrEmpty(value) ? "<empty>" : value;
        }
        catch (Exception exception)
        {
            return "<" + exception.GetType().Name + ">";
        }
    }

    /// <summary>
    /// Returns the count in slot 2 of the per-mode prefab array, -1 when the array is null, has two
    /// or fewer entries, or slot 2 is null, and -2 when reading throws.
    /// </summary>
    private static int ProbePreviewPrefabs()
    {
        try
        {
            var arrayPerItemMode = ItemSpawnManager.m_loadedPrefabsPerItemMode;
            if (arrayPerItemMode == null || arrayPerItemMode.Length <= 2 || arrayPerItemMode[2] == null)
            {
                return -1;
            }

            return arrayPerItemMode[2].Count;
        }
        catch (Exception exception)
        {
            Logger.LogError("Preview prefab probe failed: " + exception);
            return -2;
        }
    }

    /// <summary>
    /// Snapshot compared by the reload gate; the default value means "no readable file".
    /// </summary>
    private readonly struct ConfigFileStamp
    {
        internal readonly bool Exists;
        internal readonly long Length;
        internal readonly long WriteTicks;

        internal ConfigFileStamp(bool exists, long length, long writeTicks)
        {
            Exists = exists;
            Length = length;
            WriteTicks = writeTicks;
        }
    }
}

/// <summary>
/// Runs after the game's own container Setup so the slots are built on a fully set-up container;
/// the catch keeps a slot failure from breaking the game's Setup.
/// </summary>
[HarmonyPatch(typeof(LevelGeneration.LG_WeakResourceContainer), "Setup")]
internal static class WeakResourceContainerSetupPatch
{
    [HarmonyPostfix]
    private static void Postfix(LevelGeneration.LG_WeakResourceContainer __instance)
    {
        try
        {
            SlotRegistry.CreateSlots(__instance);
        }
        catch (Exception exception)
        {
            Plugin.Logger.LogError($"Failed to create container placement slots: {exception}");
        }
    }
}

/// <summary>
/// Gives SlotRegistry each pickup item once the game has set it up, so the item can be tied to a
/// slot.
/// </summary>
[HarmonyPatch(typeof(LevelGeneration.LG_PickupItem_Sync), "Setup")]
internal static class PickupItemSetupPatch
{
    [HarmonyPostfix]
    private static void Postfix(LevelGeneration.LG_PickupItem_Sync __instance)
    {
        try
        {
            SlotRegistry.OnItemSetup(__instance);
        }
        catch (Exception exception)
        {
            Plugin.Logger.LogError($"Failed to associate a spawned item with a container slot: {exception}");
        }
    }
}

/// <summary>
/// The prefix runs before the game applies the new sync state and the postfix runs after it, so
/// SlotRegistry sees both sides of each state change; each side catches its own errors.
/// </summary>
[HarmonyPatch(typeof(LevelGeneration.LG_PickupItem_Sync), "OnStateChange")]
internal static class PickupItemStatePatch
{
    [HarmonyPrefix]
    private static void Prefix(
        LevelGeneration.LG_PickupItem_Sync __instance,
        LevelGeneration.pPickupItemState newState)
    {
        try
        {
            SlotRegistry.BeforeItemStateChange(__instance, newState);
        }
        catch (Exception exception)
        {
            Plugin.Logger.LogError($"Failed to update container-slot state before item sync: {exception}");
        }
    }

    [HarmonyPostfix]
    private static void Postfix(
        LevelGeneration.LG_PickupItem_Sync __instance,
        LevelGeneration.pPickupItemState newState)
    {
        try
        {
            SlotRegistry.AfterItemStateChange(__instance, newState);
        }
        catch (Exception exception)
        {
            Plugin.Logger.LogError($"Failed to update container-slot state after item sync: {exception}");
        }
    }
}

/// <summary>
/// Runs after the storage has spawned its contents, so items already inside can be registered with
/// SlotRegistry.
/// </summary>
[HarmonyPatch(typeof(LevelGeneration.LG_ResourceContainer_Storage), "SpawnContent")]
internal static class ResourceContainerContentSpawnPatch
{
    [HarmonyPostfix]
    private static void Postfix(LevelGeneration.LG_ResourceContainer_Storage __instance)
    {
        try
        {
            SlotRegistry.OnStorageContentSpawned(__instance);
        }
        catch (Exception exception)
        {
            Plugin.Logger.LogError($"Failed to initialize existing container items: {exception}");
        }
    }
}

/// <summary>
/// The GetComponent check stops a second controller from being added if Setup runs again on the
/// same player object; Agent is assigned right after AddComponent.
/// </summary>
[HarmonyPatch(typeof(Player.LocalPlayerAgent), "Setup")]
internal static class LocalPlayerSetupPatch
{
    [HarmonyPostfix]
    private static void Postfix(Player.LocalPlayerAgent __instance)
    {
        try
        {
            UnityEngine.GameObject go = __instance.gameObject;
            if (go.GetComponent<PlacementController>() == null)
            {
                PlacementController controller = go.AddComponent<PlacementController>();
                controller.Agent = __instance;
                Plugin.Diag("PlacementController attached to the local player.");
            }
        }
        catch (Exception exception)
        {
            Plugin.Logger.LogError($"Failed to attach the placement controller: {exception}");
        }
    }
}

/// <summary>
/// A Harmony prefix that returns true lets the original method run; this one only intervenes for
/// the local player's interaction instance while the guard says to block.
/// </summary>
[HarmonyPatch(typeof(PlayerInteraction), "UpdateWorldInteractions")]
internal static class PlayerInteractionBlockPatch
{
    /// <summary>
    /// Static, so a failing unselect is logged once for the whole session rather than every frame.
    /// </summary>
    private static bool _reported;

    [HarmonyPrefix]
    private static bool Prefix(PlayerInteraction __instance)
    {
        if (!VanillaInteractionGuard.IsLocalInteractionInstance(__instance)
            || !VanillaInteractionGuard.ShouldBlock())
        {
            return true;
        }

        try
        {
            // Clears the current best interaction so the stale selection does not stay highlighted
            // or usable while the mod's own action is in progress.
            if (__instance.m_bestSelectedInteract != null)
            {
                __instance.UnSelectCurrentBestInteraction();
            }
        }
        catch (Exception exception)
        {
            if (!_reported)
            {
                _reported = true;
                Plugin.Logger.LogError(
                    "Failed to clear the stale world interaction selection; preserving native interaction processing: " +
                    exception);
            }

            // DropPolicy decides from the unselect result whether the original
            // UpdateWorldInteractions still runs.
            return DropPolicy.ShouldRunVanillaAfterUnselect(false);
        }

        return DropPolicy.ShouldRunVanillaAfterUnselect(true);
    }
}

/// <summary>
/// Returning false skips the carried pack's own UpdateInteraction for as long as the guard reports
/// blocking, so the pack's built-in use does not run while a store or place is in progress.
/// </summary>
[HarmonyPatch(typeof(Gear.ResourcePackFirstPerson), "UpdateInteraction")]
internal static class ResourcePackInteractionBlockPatch
{
    [HarmonyPrefix]
    private static bool Prefix()
    {
        return !VanillaInteractionGuard.ShouldBlock();
    }
}
