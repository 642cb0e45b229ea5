/*
 * Sets up the mod: it binds the config entries, resolves the two hold keys, registers the injected
 * component types with the IL2CPP runtime and applies every Harmony patch in the assembly, then
 * writes diagnostics to the log. Config edits reach the running game in two ways: through the
 * ConfigFile.ConfigReloaded event, and through a throttled file-stamp poll in PollConfigReload.
 * Both paths end in ApplyReloadedConfig, and _configReloadPendingApply ensures a reload started by
 * the poll is applied once. The patch classes below pass pickup, container and recall events to
 * SlotRegistry, attach a PlacementController to the local player, and skip vanilla interaction
 * passes while VanillaInteractionGuard reports that a drop action is in control.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Gear;
using HarmonyLib;
using SelroTra.DropItemEverywhere;
using Il2CppInterop.Runtime.Injection;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

/// <summary>
/// The GUID string here is the same one used as the Harmony instance id in Load, and PluginVersion
/// supplies the version.
/// </summary>
[BepInPlugin("SelroTra.DropItemEverywhere", "DropItemEverywhere", PluginVersion)]
public sealed class Plugin : BasePlugin
{
    /// <summary>
    /// Assigned at the start of Load; callers use ?. so a message sent before then is dropped
    /// instead of throwing.
    /// </summary>
    internal static ManualLogSource Logger;
    /// <summary>
    /// Set in Load before SubscribeConfigReload. PollConfigReload and SafeConfigPath treat null as
    /// "not loaded yet" and return early or return a placeholder.
    /// </summary>
    internal static Plugin Instance;

    internal static ConfigEntry<string> ContainerKey;
    internal static ConfigEntry<string> PlaceKey;
    internal static ConfigEntry<float> ContainerHoldSeconds;
    internal static ConfigEntry<float> PlaceHoldSeconds;
    internal static ConfigEntry<float> ContainerReachMeters;
    internal static ConfigEntry<float> SurfaceReachMeters;
    internal static ConfigEntry<float> SurfaceOffsetMeters;
    internal static ConfigEntry<float> ClearanceSearchMeters;
    internal static ConfigEntry<bool> VerboseLogging;
    internal static ConfigEntry<bool> ShowGhostPreview;
    internal static ConfigEntry<bool> ShowProgressBar;
    internal static ConfigEntry<bool> EnableSurfacePlacement;

    // Change tracking for hot config reloads (see PollConfigReload).
    private readonly ConfigReloadGate _configGate = new ConfigReloadGate();
    /// <summary>
    /// Set just before Config.Reload and cleared by whichever path applies the reload. If
    /// ConfigReloaded fires inside Reload, the handler clears it and ReloadConfigFile skips its own
    /// apply, so one reload is never applied twice.
    /// </summary>
    private bool _configReloadPendingApply;

    internal const string PluginVersion = "1.0.12";

    /// <summary>
    /// A null VerboseLogging means the entry is not bound yet, so messages still go out during
    /// early startup instead of being lost.
    /// </summary>
    internal static void Diag(string message)
    {
        if (VerboseLogging == null || VerboseLogging.Value)
        {
            Logger?.LogInfo($"[DIAG] {message}");
        }
    }

    /// <summary>
    /// The order matters. Entries are bound before ApplyKeyBindings reads them, and Instance is set
    /// before SubscribeConfigReload logs through SafeConfigPath. The types are registered before
    /// UiProbeRunner is added and before any patch can add a PlacementController.
    /// </summary>
    public override void Load()
    {
        Logger = Log;

        // The value is a key name, not a code. DropPolicy.ResolveKeyCode turns it into a KeyCode,
        // and a name it cannot resolve is reported in ApplyKeyBindings.
        ContainerKey = Config.Bind(
            "Keys",
            "ContainerKey",
            "E",
            "Key that stores the carried resource pack/consumable into an empty slot of the container in reach. " +
            "Hold it for ContainerHoldSeconds. Uses raw keyboard state, so it works even if the game's Use action is rebound.");

        PlaceKey = Config.Bind(
            "Keys",
            "PlaceKey",
            "G",
            "Key that puts the carried resource pack/consumable down on the surface you are looking at. " +
            "Hold it for PlaceHoldSeconds. Kept off the Interact/Use key so it can never collide with using the pack.");

        // This hold duration is read only through the Value property in the code shown here, so an
        // edited value goes into the log as soon as a reload applies it.
        ContainerHoldSeconds = Config.Bind(
            "Interaction",
            "ContainerHoldSeconds",
            0.4f,
            "Seconds the ContainerKey must be held to store the carried item into a container slot. " +
            "0 stores immediately on press. A one-frame key dropout never resets the hold; the action is only cancelled " +
            "after the key stays up for a quarter second.");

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
            0.1f,
            "Minimum lift along the hit normal before the item is spawned. The placement probe then steps further " +
            "out along the normal until the item's own bounds no longer overlap world geometry, which is what keeps " +
            "items from clipping into small containers.");

        ClearanceSearchMeters = Config.Bind(
            "Placement",
            "ClearanceSearchMeters",
            1.0f,
            "Maximum distance searched along the hit normal for a position where the carried item does not overlap " +
            "world geometry. Covers putting an item down on top of a small locker/box.");

        // Off by default, so a fresh install only offers container storage.
        EnableSurfacePlacement = Config.Bind(
            "Placement",
            "EnableSurfacePlacement",
            false,
            "Off by default. While false the placement key does nothing at all - no prompt, no preview, no placement. " +
            "Set it to true to enable putting the carried item down on a surface with the placement key.");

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

        // Defaults to true, so Diag output shows up until the user turns it off. The reload
        // summary and errors are logged either way.
        VerboseLogging = Config.Bind(
            "Diagnostics",
            "VerboseLogging",
            true,
            "Write placement/container diagnostics to the BepInEx log. Set to false once the mod behaves as expected.");

        Instance = this;
        // Runs before the reload subscription, so the first keys come from the config as it was
        // first bound.
        ApplyKeyBindings();
        SubscribeConfigReload();

        // IL2CPP only accepts AddComponent for a managed type after that type is registered, so
        // these calls must come before AddComponent and PatchAll.
        ClassInjector.RegisterTypeInIl2Cpp<ResourceContainerSlot>();
        ClassInjector.RegisterTypeInIl2Cpp<PlacementController>();
        ClassInjector.RegisterTypeInIl2Cpp<UiProbeRunner>();
        AddComponent<UiProbeRunner>();
        var harmony = new Harmony("SelroTra.DropItemEverywhere");
        // A PatchAll failure is logged and loading continues. ReportPatchState then shows which
        // targets ended up with patches.
        try
        {
            harmony.PatchAll();
        }
        catch (Exception ex)
        {
            Logger.LogError($"Harmony PatchAll failed: {ex}");
        }

        ReportUiProbe("load");
        ReportPatchState();
        Logger.LogInfo($"{"DropItemEverywhere"} {PluginVersion} loaded;" +
                       $" container storage key={DropItemKeys.Container}, surface placement key={DropItemKeys.Place}," +
                       $" surface placement={(EnableSurfacePlacement.Value ? "enabled" : "disabled by config")}.");
    }

    // Reads ContainerKey / PlaceKey from config and installs them into the shared
    // binding record. Invalid names keep the previous binding rather than leaving
    // an action unreachable.
    private void ApplyKeyBindings()
    {
        // The binding in effect now is passed as the fallback, and the result is assigned even
        // when the name is invalid. The warning reads DropItemKeys after that assignment, so it
        // names the key that is actually active.
        var container = DropPolicy.ResolveKeyCode(ContainerKey.Value, (int)DropItemKeys.Container, out var containerValid);
        DropItemKeys.Container = (KeyCode)container;
        if (!containerValid)
        {
            Logger.LogWarning(
                $"ContainerKey '{ContainerKey.Value}' is not a recognised key name; keeping {(int)DropItemKeys.Container} ({DropItemKeys.Container}).");
        }

        var place = DropPolicy.ResolveKeyCode(PlaceKey.Value, (int)DropItemKeys.Place, out var placeValid);
        DropItemKeys.Place = (KeyCode)place;
        if (!placeValid)
        {
            Logger.LogWarning(
                $"PlaceKey '{PlaceKey.Value}' is not a recognised key name; keeping {(int)DropItemKeys.Place} ({DropItemKeys.Place}).");
        }
    }

    // Subscribes to the config reload event and primes the file poll, without ever saving the file.
    private void SubscribeConfigReload()
    {
        try
        {
            // If subscribing fails, only a warning is logged. Changes are still picked up by the
            // per-frame poll.
            Config.ConfigReloaded += OnConfigReloaded;
            // This message only describes the polling; ConfigReloadGate.IsPollDue enforces the interval.
            Diag(
                $"config hot reload armed: polling '{SafeConfigPath()}' every {ConfigReloadGate.PollIntervalSeconds:F1}s and listening to ConfigFile.ConfigReloaded.");
        }
        catch (Exception ex)
        {
            Logger.LogWarning(
                $"ConfigFile.ConfigReloaded could not be subscribed; the file poll still applies config changes: {ex}");
        }

        // Gives the gate the file stamp that matches the values just bound, so later polls compare
        // against the file as it stood at load time.
        var stamp = ReadConfigStamp(this);
        _configGate.Prime(stamp.Exists, stamp.Length, stamp.WriteTicks);
    }

    // Per-frame safety net. Config changes are detected - and applied - from a
    // cheap file stamp read rather than relying only on a callback. A read
    // failure must never disturb the per-frame hook.
    internal static void PollConfigReload()
    {
        // Returns quietly until Load has set Instance and the config exists.
        var plugin = Instance;
        if (plugin == null || plugin.Config == null)
        {
            return;
        }

        try
        {
            // realtimeSinceStartup is not scaled by Time.timeScale, so the poll interval holds
            // even while game time is paused or slowed.
            if (!plugin._configGate.IsPollDue(UnityEngine.Time.realtimeSinceStartup))
            {
                return;
            }

            var stamp = ReadConfigStamp(plugin);
            // The stamp is made of three parts: whether the file exists, its length and its UTC
            // write time. Deleting the file therefore produces a stamp that differs from any
            // existing file.
            if (plugin._configGate.ShouldReload(stamp.Exists, stamp.Length, stamp.WriteTicks))
            {
                plugin.ReloadConfigFile();
            }
        }
        catch (Exception ex)
        {
            // Every exception is routed here so the frame that called the poll never sees it. The
            // gate limits how often this gets logged.
            plugin.ReportConfigReloadFailure(ex);
        }
    }

    // Reads the file again and applies it. The gate is not settled here: a
    // reload whose ConfigReloaded event is delivered asynchronously - or not at
    // all - is discovered by a later poll.
    private bool ReloadConfigFile()
    {
        // Raised before Reload so that a ConfigReloaded event delivered synchronously inside
        // Reload can clear it.
        _configReloadPendingApply = true;
        try
        {
            Config.Reload();
        }
        catch (Exception ex)
        {
            // Cleared on failure so a late event cannot meet a stale flag. The gate is told about
            // the failure through ReportConfigReloadFailure.
            _configReloadPendingApply = false;
            ReportConfigReloadFailure(ex);
            return false;
        }

        if (_configReloadPendingApply)
        {
            // No ConfigReloaded handler consumed this reload, so the config is
            // applied here instead.
            _configReloadPendingApply = false;
            ApplyReloadedConfig();
        }
        return true;
    }

    /// <summary>
    /// Also runs for reloads that ReloadConfigFile did not start. Clearing the flag here stops
    /// ReloadConfigFile from applying the same reload a second time.
    /// </summary>
    private void OnConfigReloaded(object sender, EventArgs e)
    {
        _configReloadPendingApply = false;
        ApplyReloadedConfig();
    }

    /// <summary>
    /// Only the key bindings are cached outside the config entries, so they are the only values
    /// re-resolved here.
    /// </summary>
    private void ApplyReloadedConfig()
    {
        ApplyKeyBindings();
        // The stamp is read again after the reload, so the gate records the file content that was
        // just applied.
        var stamp = ReadConfigStamp(this);
        _configGate.OnReloadSucceeded(stamp.Exists, stamp.Length, stamp.WriteTicks);
        // Uses Logger directly instead of Diag, so this summary is written even when
        // VerboseLogging is false.
        Logger?.LogInfo($"[DIAG] config reloaded: {DescribeConfigValues()}");
    }

    // Must never throw; the gate decides whether this failure is logged.
    private void ReportConfigReloadFailure(Exception exception)
    {
        // Returns true when the gate wants this failure logged. Failures it suppresses are still
        // counted by the gate.
        if (_configGate.OnReloadFailed())
        {
            Logger?.LogError(
                $"[DIAG] config reload failed; the values that were already in effect stay and the next poll retries: {exception}");
        }
    }

    /// <summary>
    /// Shows each raw key name next to the resolved numeric code and enum name, which makes a
    /// failed key resolution visible in the log.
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

    /// <summary>
    /// Used only inside log text. It returns a placeholder in angle brackets instead of throwing,
    /// including when the path getter itself fails.
    /// </summary>
    private static string SafeConfigPath()
    {
        var plugin = Instance;
        try
        {
            return plugin == null || plugin.Config == null ? "<no config>" : plugin.Config.ConfigFilePath;
        }
        catch (Exception ex)
        {
            return $"<{ex.GetType().Name}>";
        }
    }

    // Plain value snapshot of the config file, compared by the reload gate.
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

    // Must never throw: this runs from the per-frame poll.
    private static ConfigFileStamp ReadConfigStamp(Plugin plugin)
    {
        try
        {
            string path = plugin.Config == null ? null : plugin.Config.ConfigFilePath;
            // An empty path or a missing file gives the default stamp instead of letting FileInfo
            // report a length for a file that is not there.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return new ConfigFileStamp();
            }

            var info = new FileInfo(path);
            // The write time is taken in UTC ticks, so a change of the local clock's time zone
            // does not look like a file edit.
            return new ConfigFileStamp(true, info.Length, info.LastWriteTimeUtc.Ticks);
        }
        catch (Exception)
        {
            // Any IO or permission error is folded into the "missing" stamp so the poll keeps
            // running.
            return new ConfigFileStamp();
        }
    }

    /// <summary>
    /// Looks up each patched method with AccessTools and builds one log line from them. Each part
    /// reads "missing", "unpatched" or a count of prefixes and postfixes.
    /// </summary>
    private static void ReportPatchState()
    {
        try
        {
            var state = "patch state: " +
                        PatchState("container.Setup", AccessTools.Method(typeof(LG_WeakResourceContainer), "Setup")) +
                        " | " + PatchState("pickup.Setup", AccessTools.Method(typeof(LG_PickupItem_Sync), "Setup")) +
                        " | " + PatchState("pickup.OnStateChange",
                            AccessTools.Method(typeof(LG_PickupItem_Sync), "OnStateChange")) +
                        " | " + PatchState("storage.SpawnContent",
                            AccessTools.Method(typeof(LG_ResourceContainer_Storage), "SpawnContent")) +
                        " | " + PatchState("player.Setup", AccessTools.Method(typeof(LocalPlayerAgent), "Setup")) +
                        " | " + PatchState("playerInteraction.UpdateWorldInteractions",
                            AccessTools.Method(typeof(PlayerInteraction), "UpdateWorldInteractions")) +
                        " | " + PatchState("pack.UpdateInteraction",
                            AccessTools.Method(typeof(ResourcePackFirstPerson), "UpdateInteraction")) +
                        " | " + PatchState("syncManager.OnRecallDone",
                            AccessTools.Method(typeof(SNet_SyncManager), "OnRecallDone"));
            Diag(state);
        }
        catch (Exception ex)
        {
            Logger.LogError($"Failed to report patch state: {ex}");
        }

        // This probe sits outside the try, so a failure in DropItemKeys here propagates out of
        // Load.
        Diag("engine input probe: GetKey reachable=" + DropItemKeys.Probe()
             + $" container({DropItemKeys.Container})={DropItemKeys.IsHeld(DropItemKeys.Container)}"
             + $" place({DropItemKeys.Place})={DropItemKeys.IsHeld(DropItemKeys.Place)}");
    }

    /// <summary>
    /// A null method means the game type no longer has that member, which is different from a
    /// member that exists but has no patches.
    /// </summary>
    private static string PatchState(string name, MethodBase method)
    {
        if (method == null)
        {
            return $"{name}=missing";
        }

        // Harmony.GetPatchInfo reports patches from every Harmony instance, so these counts
        // include patches applied by other plugins to the same method.
        var info = Harmony.GetPatchInfo(method);
        if (info == null)
        {
            return $"{name}=unpatched";
        }

        return $"{name}=pre:{info.Prefixes.Count},post:{info.Postfixes.Count}";
    }

    // Reports what the native interaction layer actually offers, so a missing
    // asset is obvious in the log instead of leaving a blank prompt.
    internal static void ReportUiProbe(string stage)
    {
        try
        {
            var layer = "unavailable";
            try
            {
                layer = GuiManager.InteractionLayer == null ? "null" : "present";
            }
            catch (Exception layerEx)
            {
                layer = $"<{layerEx.GetType().Name}>";
            }

            Diag($"ui probe ({stage}): interactionLayer={layer}" +
                 $" dropText='{ProbeText(InteractionPrompt.DropItemTextId)}'" +
                 $" buttonText='{ProbeText(InteractionPrompt.ButtonPromptTextId)}'" +
                 $" previewPrefabs={ProbePreviewPrefabs()} useBinding='{ProbeBinding()}'");
        }
        catch (Exception ex)
        {
            Logger.LogError($"UI probe ({stage}) failed: {ex}");
        }
    }

    private static string ProbeText(uint textId)
    {
        try
        {
            var text = Localization.Text.Get(textId);
            return string.IsNullOrEmpty(text) ? "<empty>" : text;
        }
        catch (Exception ex)
        {
            return $"<{ex.GetType().Name}>";
        }
    }

    private static string ProbeBinding()
    {
        try
        {
            var name = InputMapper.GetBindingName(InputAction.Use);
            return string.IsNullOrEmpty(name) ? "<empty>" : name;
        }
        catch (Exception ex)
        {
            return $"<{ex.GetType().Name}>";
        }
    }

    /// <summary>
    /// Returns -1 when there is no bucket for the preview item mode and -2 on an exception, so
    /// neither can be mistaken for a real prefab count.
    /// </summary>
    private static int ProbePreviewPrefabs()
    {
        try
        {
            var buckets = ItemSpawnManager.m_loadedPrefabsPerItemMode;
            // The length is checked before indexing, so a short array gives -1 instead of an
            // IndexOutOfRangeException.
            if (buckets == null || buckets.Length <= DropPreview.PreviewItemMode || buckets[DropPreview.PreviewItemMode] == null)
            {
                return -1;
            }

            return buckets[DropPreview.PreviewItemMode].Count;
        }
        catch (Exception ex)
        {
            Logger.LogError($"Preview prefab probe failed: {ex}");
            return -2;
        }
    }
}

/// <summary>
/// Attaches the controller when the local player agent finishes Setup.
/// </summary>
[HarmonyPatch(typeof(LocalPlayerAgent), nameof(LocalPlayerAgent.Setup))]
internal static class LocalPlayerSetupPatch
{
    [HarmonyPostfix]
    private static void Postfix(LocalPlayerAgent __instance)
    {
        try
        {
            var go = __instance.gameObject;
            // The GetComponent check means a repeated Setup on the same GameObject keeps a single
            // controller.
            if (go.GetComponent<PlacementController>() == null)
            {
                var controller = go.AddComponent<PlacementController>();
                // Agent is assigned right after AddComponent, so the controller has its agent from
                // the same frame it is added.
                controller.Agent = __instance;
                Plugin.Diag("PlacementController attached to the local player.");
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"Failed to attach the placement controller: {ex}");
        }
    }
}

// ---------------------------------------------------------------------------
// Container slot association bookkeeping
// ---------------------------------------------------------------------------

[HarmonyPatch(typeof(LG_PickupItem_Sync), nameof(LG_PickupItem_Sync.Setup))]
internal static class PickupItemSetupPatch
{
    /// <summary>
    /// The exception is caught here so a bookkeeping failure never escapes into the game's own
    /// Setup.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(LG_PickupItem_Sync __instance)
    {
        try
        {
            SlotRegistry.OnItemSetup(__instance);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"Failed to associate a spawned item with a container slot: {ex}");
        }
    }
}

[HarmonyPatch(typeof(LG_PickupItem_Sync), nameof(LG_PickupItem_Sync.OnStateChange))]
internal static class PickupItemStatePatch
{
    /// <summary>
    /// The prefix runs before the original applies newState and the postfix runs after it. This
    /// lets SlotRegistry see the item both before and after the change.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(LG_PickupItem_Sync __instance, pPickupItemState newState)
    {
        try
        {
            SlotRegistry.BeforeItemStateChange(__instance, newState);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"Failed to update container-slot state before item sync: {ex}");
        }
    }

    [HarmonyPostfix]
    private static void Postfix(LG_PickupItem_Sync __instance, pPickupItemState newState)
    {
        try
        {
            SlotRegistry.AfterItemStateChange(__instance, newState);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"Failed to update container-slot state after item sync: {ex}");
        }
    }
}

[HarmonyPatch(typeof(LG_ResourceContainer_Storage), nameof(LG_ResourceContainer_Storage.SpawnContent))]
internal static class ResourceContainerContentSpawnPatch
{
    /// <summary>
    /// Runs after the storage has spawned its content, so the items it created are already set up
    /// when the registry looks at them.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(LG_ResourceContainer_Storage __instance)
    {
        try
        {
            SlotRegistry.OnStorageContentSpawned(__instance);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"Failed to initialize existing container items: {ex}");
        }
    }
}

[HarmonyPatch(typeof(SNet_SyncManager), nameof(SNet_SyncManager.OnRecallDone))]
internal static class SyncManagerRecallPatch
{
    /// <summary>
    /// After a recall the game state has been rebuilt, so the registry rescans instead of trusting
    /// associations made before the recall.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix()
    {
        try
        {
            SlotRegistry.RescanAfterRecall();
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"Failed to rebuild container-slot bookkeeping after recall: {ex}");
        }
    }
}

// ---------------------------------------------------------------------------
// Vanilla interaction suppression while a drop action is in control.
// ---------------------------------------------------------------------------

[HarmonyPatch(typeof(ResourcePackFirstPerson), nameof(ResourcePackFirstPerson.UpdateInteraction))]
internal static class ResourcePackInteractionBlockPatch
{
    /// <summary>
    /// Returning false makes Harmony skip the original UpdateInteraction for this frame.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix()
    {
        return !VanillaInteractionGuard.ShouldBlock();
    }
}

// While the guard blocks vanilla interaction for the local player, the stale
// best world interaction selection is cleared with
// PlayerInteraction.UnSelectCurrentBestInteraction() before the pass runs.
// Whether the original UpdateWorldInteractions still runs afterwards is decided
// by DropPolicy.ShouldRunVanillaAfterUnselect, which is told whether the clear
// succeeded. A Prefix is used so the selection is cleared before the native
// pass can act on it this frame.
[HarmonyPatch(typeof(PlayerInteraction), nameof(PlayerInteraction.UpdateWorldInteractions))]
internal static class PlayerInteractionBlockPatch
{
    /// <summary>
    /// Static and never reset, so the clear failure is logged at most once per session.
    /// </summary>
    private static bool _reported;

    [HarmonyPrefix]
    private static bool Prefix(PlayerInteraction __instance)
    {
        // Other players' PlayerInteraction instances, and frames where the guard does not block,
        // run the original unchanged.
        if (!VanillaInteractionGuard.IsLocalInteractionInstance(__instance)
            || !VanillaInteractionGuard.ShouldBlock())
        {
            return true;
        }

        var cleared = true;
        try
        {
            // UnSelectCurrentBestInteraction is called only when something is selected.
            if (__instance.m_bestSelectedInteract != null)
            {
                __instance.UnSelectCurrentBestInteraction();
            }
        }
        catch (Exception ex)
        {
            // A failed clear is passed on to the policy, which decides whether native processing
            // still runs this frame.
            cleared = false;
            if (!_reported)
            {
                _reported = true;
                Plugin.Logger.LogError(
                    "Failed to clear the stale world interaction selection; preserving native interaction processing: " +
                    ex);
            }
        }

        return DropPolicy.ShouldRunVanillaAfterUnselect(cleared);
    }
}
