/*
 * Builds a small level in which the plugin runs as it would under the loader and the game, then
 * plays text commands against it and prints what happens. The constructor first points the log and
 * the config folder at the host, then creates and loads the plugin, registers the item prefabs,
 * lays a floor and three containers, spawns the planned storage content, and sets up the local
 * player with a pack of 100 in hand. Run turns one line into an action. Every action that needs
 * time goes through Step, which advances the engine loop in fixed 1/60 s frames. The camera pose
 * on the player is the shared state: look commands set it, and the player's world interaction aims
 * with it on the next frame.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using GameData;
using LevelGeneration;
using Player;
using SelroTra.DropItemEverywhere;
using SNetwork;
using UnityEngine;

namespace SelroTra.DropItemEverywhere.Host;

/// <summary>
/// Does the loader's part (a config folder, the plugin's Config and Log, Load) and the game's part (a
/// floor, an open locker, an open box with a consumable in its storage, a closed box, and the local
/// player with a resource pack in hand), then plays actions frame by frame.
/// </summary>
public sealed class HostGame
{
    /// <summary>
    /// One fixed frame: Step(1f) runs 60 of them, and a hold prints a trace every 6 frames.
    /// </summary>
    internal const float FrameSeconds = 1f / 60f;

    // How long a released key is left up after a hold, so the release is seen before what follows.
    private const float ReleaseSeconds = 0.3f;

    /// <summary>
    /// Constructing a block registers it under its id, which is how GetBlock, LoadPrefabs and
    /// SpawnContent find these four. The size becomes the pickup's collider and renderer bounds.
    /// The slot picks the storage anchor an item spawns at and, for ResourcePack only, the
    /// first-person pack component.
    /// </summary>
    internal static readonly ItemDataBlock Pack = new(101, "Resource Pack", InventorySlot.ResourcePack, new Vector3(0.3f, 0.2f, 0.3f));
    internal static readonly ItemDataBlock Consumable = new(102, "Glow Stick", InventorySlot.Consumable, new Vector3(0.1f, 0.25f, 0.1f));
    internal static readonly ItemDataBlock Keycard = new(103, "Key Card", InventorySlot.InPocket, new Vector3(0.1f, 0.02f, 0.15f));
    internal static readonly ItemDataBlock Weapon = new(104, "Pistol", InventorySlot.GearStandard, new Vector3(0.1f, 0.2f, 0.3f));

    // Where the game's storage slots lie in a locker and in a box, in the container's own space.
    private static readonly Vector3[] LockerSlotCenters =
    {
        new(-0.724f, -0.252f, 1.754f), new(-0.672f, -0.252f, 1.454f), new(-0.672f, -0.252f, 1.154f),
        new(-0.672f, -0.252f, 0.854f), new(-0.672f, -0.252f, 0.354f), new(-0.276f, -0.252f, 1.754f),
    };

    /// <summary>
    /// The open and the closed box share these three centres, but each container builds its own
    /// anchors from them.
    /// </summary>
    private static readonly Vector3[] BoxSlotCenters =
    {
        new(0.009f, 0f, 0.163f), new(-0.343f, 0f, 0.163f), new(0.358f, 0f, 0.163f),
    };

    /// <summary>
    /// Eye height is 1.6 m, one metre towards +z from the origin, so the containers at z -1.2 to
    /// -1.5 lie ahead along -z. For look floor, forward is (0, -1.6, -1.2), exactly 2 m long, so
    /// the floor point is within the player's 2.5 m reach.
    /// </summary>
    private static readonly Vector3 StandingCamera = new(0f, 1.6f, 1.0f);

    private readonly TextWriter _out;
    /// <summary>
    /// One course node, shared by the containers, the player and every pickup interaction the host
    /// starts.
    /// </summary>
    private readonly AIG_CourseNode _node = new();

    public HostGame(string configDir, TextWriter output)
    {
        _out = output;
        // Set before the plugin exists, so everything it logs from its constructor and Load
        // onwards lands in the host's output.
        ManualLogSource.Output = output;
        // Must come before new Plugin(), because the base constructor builds the .cfg path from
        // ConfigPath and reads or creates the file there.
        Paths.ConfigPath = configDir;
        Plugin = new Plugin();
        Plugin.Load();

        // SpawnItem gives null for any id without loaded pickup prefabs, so every kind is
        // registered before SpawnContent and Wield spawn anything.
        foreach (var block in new[] { Pack, Consumable, Keycard, Weapon })
        {
            ItemSpawnManager.LoadPrefabs(block);
        }

        var floor = new GameObject("Floor");
        var floorBox = floor.AddComponent<BoxCollider>();
        // A 20 by 20 m slab one metre thick, with its top face at y = 0; look floor aims at that
        // face.
        floorBox.center = new Vector3(0f, -0.5f, 0f);
        floorBox.size = new Vector3(20f, 1f, 20f);
        // Only the locker has m_isLocker set. The closed box differs from the open one only in
        // ISOpen, which Setup turns into its graphics status.
        Locker = BuildContainer("Locker", true, true, new Vector3(1.0f, 0f, -1.5f), LockerSlotCenters);
        Box = BuildContainer("Box", false, true, new Vector3(-0.8f, 0f, -1.2f), BoxSlotCenters);
        ClosedBox = BuildContainer("Closed box", false, false, new Vector3(-2.2f, 0f, -1.2f), BoxSlotCenters);
        // Planned content: a Glow Stick with amount 1 in slot 2 of the box. The loop below spawns
        // it at that slot's consumable anchor, so it must be added first.
        Box.m_storage.m_content.Add((2, Consumable.persistentID, 1f));
        foreach (var container in new[] { Locker, Box, ClosedBox })
        {
            // Runs for every container, even the two with nothing planned, as a level build would.
            container.m_storage.SpawnContent();
        }

        var playerObject = new GameObject("Local player");
        Player = playerObject.AddComponent<LocalPlayerAgent>();
        Player.CourseNode = _node;
        Player.FPSCamera.Position = StandingCamera;
        // Setup creates the inventory, the local backpack and the interaction component. Wield
        // needs all three, because a pickup only reaches the hand through the backpack.
        Player.Setup();
        Wield(Pack, 100f);
    }

    public Plugin Plugin { get; }
    public LocalPlayerAgent Player { get; }
    public LG_WeakResourceContainer Locker { get; }
    public LG_WeakResourceContainer Box { get; }
    public LG_WeakResourceContainer ClosedBox { get; }

    private LG_WeakResourceContainer BuildContainer(string name, bool locker, bool open, Vector3 position, Vector3[] slotCenters)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        // The containers' own space has z up and opens towards -y, which faces the player at +z.
        go.transform.rotation = Quaternion.AngleAxis(-90f, Vector3.right);
        var container = go.AddComponent<LG_WeakResourceContainer>();
        container.m_isLocker = locker;
        container.ISOpen = open;
        container.SpawnNode = _node;

        var storageObject = new GameObject(name + " storage");
        // Parented without keeping its world pose, so the storage and its anchors inherit the -90°
        // turn: a local point (x, y, z) lands at (x, z, -y) from the container. Box slot 0 at
        // (0.009, 0, 0.163) thus sits at (-0.791, 0.163, -1.2) in the world, and locker slot 0 at
        // (0.276, 1.754, -1.248).
        storageObject.transform.SetParent(go.transform, false);
        var storage = storageObject.AddComponent<LG_ResourceContainer_Storage>();
        // Each slot gets three anchors at the same centre, one per item kind. SpawnContent picks
        // one by the item's slot and uses the keycard anchor for every kind but pack and
        // consumable.
        storage.m_storageSlots = slotCenters.Select((center, i) => new StorageSlot
        {
            ResourcePack = Anchor(storageObject, $"slot{i} pack", center),
            Consumable = Anchor(storageObject, $"slot{i} consumable", center),
            Keycard = Anchor(storageObject, $"slot{i} keycard", center),
        }).ToArray();
        container.m_storage = storage;
        // m_storage and ISOpen are set before Setup, which adds the graphics and copies the open
        // state into them once; changing ISOpen later leaves the graphics as they were.
        container.Setup();
        return container;
    }

    private static Transform Anchor(GameObject storage, string name, Vector3 localPosition)
    {
        var anchor = new GameObject(name).transform;
        anchor.SetParent(storage.transform, false);
        anchor.localPosition = localPosition;
        return anchor;
    }

    // Runs frames for that long; afterFrame, if given, gets the time elapsed after each frame.
    internal void Step(float seconds, Action<float> afterFrame = null)
    {
        // The 1e-4 margin absorbs float drift in t, so Step(0.3) runs exactly 18 frames. A time of
        // 0 runs none, while 0.01 s still runs one frame.
        for (var t = 0f; t < seconds - 1e-4f; t += FrameSeconds)
        {
            EngineLoop.Step(FrameSeconds);
            // afterFrame gets the time at the end of each frame: 1/60 after the first, 2/60 after
            // the second, and so on.
            afterFrame?.Invoke(t + FrameSeconds);
        }
    }

    /// <summary>Plays one action line; an unknown one prints the usage.</summary>
    public void Run(string line)
    {
        // A null separator array splits on any whitespace. Blank lines and lines whose first word
        // starts with # are skipped with no echo and no usage.
        var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words[0].StartsWith("#"))
        {
            return;
        }

        _out.WriteLine("> " + line.Trim());
        // Arms match on the exact word count and the literal words, so an extra or a missing word
        // falls through to the default. Each arm gives false only for input it cannot parse, and
        // Do wraps actions that return nothing. In wait, && means a bad time runs no frames.
        var ok = words switch
        {
            ["wield", var kind, var amount] => TryWield(kind, amount),
            ["look", "floor"] => Look(StandingCamera, new Vector3(0f, 0f, -0.2f) - StandingCamera),
            ["look", "sky"] => Look(StandingCamera, Vector3.up),
            ["look", var container, var slot] => TryLookAtSlot(container, slot),
            ["hold", var key, var seconds] => TryHold(key, seconds),
            ["wait", var seconds] => TrySeconds(seconds, out var s) && Do(() => Step(s)),
            ["pickup"] => PickUp(),
            ["recall"] => Do(SNet_SyncManager.OnRecallDone),
            ["set", var section, var key, var value] => SetConfig(section, key, value),
            ["api", "amount"] => Do(() => _out.WriteLine($"api amount: {DropItemApi.TryGetHeldAmount(out var amount, out var error)} {amount:F0} {error}")),
            ["api", "drop", var amount] => TryApiDrop(amount),
            ["state"] => Do(PrintState),
            _ => false,
        };
        // Actions that merely find nothing to do, such as pickup with nothing aimed at or set with
        // an unknown key, print their own line and give true, so usage follows only input that
        // cannot be parsed.
        if (!ok)
        {
            _out.WriteLine("usage: wield <pack|consumable|keycard|weapon> <amount> | look <locker N|box N|closedbox N|floor|sky> | hold <KeyName> <seconds> | wait <seconds> | pickup | recall | set <Section> <Key> <value> | api amount | api drop <amount> | state");
        }
    }

    private static bool Do(Action action)
    {
        action();
        return true;
    }

    /// <summary>
    /// Invariant culture, so 0.5 parses the same on every machine. Negative values and NaN fail the
    /// &gt;= test, and since wield amounts go through here too, a negative amount is refused.
    /// </summary>
    private static bool TrySeconds(string text, out float seconds) =>
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) && seconds >= 0f;

    private bool TryWield(string kind, string amountText)
    {
        var block = kind switch { "pack" => Pack, "consumable" => Consumable, "keycard" => Keycard, "weapon" => Weapon, _ => null };
        if (block == null || !TrySeconds(amountText, out var amount))
        {
            return false;
        }

        Wield(block, amount);
        return true;
    }

    // What is in hand is put away for good, and a new item of that kind is picked up.
    internal void Wield(ItemDataBlock block, float amount)
    {
        // OnDespawn releases the old item from the backpack, which removes its first-person copy,
        // and then destroys it; with nothing in hand this step is skipped.
        if (CarriedLevelItem() is { } carried)
        {
            carried.OnDespawn();
        }

        // pItemData is a struct, so the item id and replicator id that SpawnItem stamps go to its
        // own copy; from here only custom, which holds the amount, is passed on.
        var data = new pItemData { slot = block.inventorySlot, custom = new pItemData_Custom { ammo = amount } };
        // Spawned at the player's feet and picked up at once: the picked-up state hides the level
        // object, and the backpack stores the amount for the slot and builds the first-person
        // copy.
        var item = (ItemInLevel)ItemSpawnManager.SpawnItem(block.persistentID, ItemMode.Pickup, Player.transform.position, Quaternion.identity, true, data, null);
        item.GetSyncComponent().AttemptPickupInteraction(ePickupItemInteractionType.Pickup, Player.Owner, data.custom,
            Player.transform.position, Quaternion.identity, _node, false, false);
        // The item is in hand from the next frame on, which is the key-up frame a press starts from.
        Step(FrameSeconds);
    }

    /// <summary>
    /// Maps the first-person item back to the level object it was made from through their shared
    /// replicator id. Gives null when nothing is wielded or no level object matches.
    /// </summary>
    private ItemInLevel CarriedLevelItem()
    {
        var wielded = Player.Inventory.WieldedItem;
        Item item = null;
        return wielded != null && PlayerBackpackManager.TryGetItemInLevelFromItemData(wielded.Get_pItemData(), ref item)
            ? (ItemInLevel)item
            : null;
    }

    private bool Look(Vector3 camera, Vector3 forward)
    {
        // Only sets the pose; the selection follows on the next frame the world interaction runs,
        // which is why pickup steps a frame before reading it.
        Player.FPSCamera.Position = camera;
        Player.FPSCamera.Forward = forward.normalized;
        return true;
    }

    // Stands half a metre above and a metre in front of the slot and looks at its pack anchor.
    private bool TryLookAtSlot(string containerName, string slotText)
    {
        var container = containerName switch { "locker" => Locker, "box" => Box, "closedbox" => ClosedBox, _ => null };
        // The slot must be a valid index into this container's slots: the locker has 6 and each
        // box has 3.
        if (container == null || !int.TryParse(slotText, out var slot) || slot < 0 || slot >= container.m_storage.m_storageSlots.Length)
        {
            return false;
        }

        // Worked for box slot 0: the target is (-0.791, 0.163, -1.2), and front is the container's
        // -y, which the turn makes (0, 0, 1). The camera then stands at (-0.791, 0.663, -0.2) and
        // looks along (0, -0.5, -1), about 1.12 m to the anchor.
        var target = container.m_storage.m_storageSlots[slot].ResourcePack.position;
        var front = container.transform.rotation * new Vector3(0f, -1f, 0f);
        var camera = target + front + Vector3.up * 0.5f;
        return Look(camera, target - camera);
    }

    private bool TryHold(string keyName, string secondsText)
    {
        // Key names parse case-insensitively into KeyCode, so e and E are the same key; the time
        // follows the rules of TrySeconds.
        if (!Enum.TryParse<KeyCode>(keyName, true, out var key) || !TrySeconds(secondsText, out var seconds))
        {
            return false;
        }

        Input.SetKey(key, true);
        var traced = 0f;
        // The key stays down for every frame of the hold, and a trace line is printed for each 0.1
        // s of it: a 0.5 s hold prints at 0.1 through 0.5, five lines.
        Step(seconds, elapsed =>
        {
            // elapsed moves in steps of 1/60, so it reaches 0.1 every 6 frames. The margin keeps a
            // sum that drifted just below the mark from slipping a frame, and since traced grows
            // by 0.1 at a time, a frame prints at most one line.
            if (elapsed >= traced + 0.1f - 1e-4f)
            {
                traced += 0.1f;
                _out.WriteLine($"  [{key} held {traced:F1}s] {DescribePrompt()} ghost={DescribeGhost()}");
            }
        });

        Input.SetKey(key, false);
        Step(ReleaseSeconds);
        return true;
    }

    private bool PickUp()
    {
        // One frame first, so the selection reflects the pose a look just set rather than the last
        // frame's.
        Step(FrameSeconds);
        var selected = Player.Interaction.m_bestSelectedInteract;
        // Nothing aimed at, or any item of any kind in hand, is reported but is not an input
        // error, so no usage follows.
        if (selected == null || Player.Inventory.WieldedItem != null)
        {
            _out.WriteLine(selected == null ? "nothing to pick up there" : "the hands are full");
            return true;
        }

        // The pickup keeps its own amount and is taken from where it lies; one more frame then
        // runs with the item in hand.
        selected.AttemptPickupInteraction(ePickupItemInteractionType.Pickup, Player.Owner, selected.GetCustomData(),
            selected.transform.position, selected.transform.rotation, _node, false, false);
        Step(FrameSeconds);
        return true;
    }

    // Edits the line of the key in its section of the .cfg file, as a user would in an editor.
    internal bool SetConfig(string section, string key, string value)
    {
        // Only the file on disk changes: bound entries keep their values until Config.Reload reads
        // the file again.
        var path = Plugin.Config.ConfigFilePath;
        var lines = File.ReadAllLines(path);
        var current = string.Empty;
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                current = line.Trim('[', ']');
            }
            else if (current == section && line.Split('=')[0].Trim() == key && !line.StartsWith("#"))
            {
                // Comment lines are skipped, and a key matches only inside its own section. Only
                // the first match is rewritten, in the Key = value form the config reader parses:
                // set S K v writes K = v.
                lines[i] = $"{key} = {value}";
                File.WriteAllLines(path, lines);
                return true;
            }
        }

        // An unknown section or key leaves the file untouched and is reported, but still gives
        // true.
        _out.WriteLine($"no setting {section}/{key} in {path}");
        return true;
    }

    private bool TryApiDrop(string amountText)
    {
        // Unlike wield, any float is accepted here, negatives included. The API's result, the
        // dropped amount and the error text are printed.
        if (!float.TryParse(amountText, NumberStyles.Float, CultureInfo.InvariantCulture, out var amount))
        {
            return false;
        }

        var ok = DropItemApi.TryDropHeldAmount(amount, out var dropped, out var error);
        _out.WriteLine($"api drop: {ok} dropped={dropped:F0} {error}");
        return true;
    }

    // Every item of the level, carried ones included.
    internal static ItemInLevel[] Items() =>
        EngineLoop.SceneObjects.Select(g => g.GetComponent<ItemInLevel>()).Where(i => i != null).ToArray();

    private static string DescribePrompt()
    {
        var layer = GuiManager.InteractionLayer;
        return $"prompt='{layer.m_interactPrompt.m_headerText.text}' button='{layer.m_interactPrompt.ButtonText}' timer={layer.Timer:F2} visible={layer.InteractPromptVisible}";
    }

    private static string DescribeGhost()
    {
        var ghost = EngineLoop.SceneObjects.FirstOrDefault(g => g.name.EndsWith("(Clone)"));
        return ghost == null ? "none" : ghost.transform.position.ToString();
    }

    private void PrintState()
    {
        var wielded = Player.Inventory.WieldedItem;
        // The amount shown for the hand comes from the backpack's ammo storage for the wielded
        // item's slot, which Take set from the pickup's custom amount.
        var carried = wielded == null
            ? "nothing"
            : $"{wielded.PublicName} amount={PlayerBackpackManager.LocalBackpack.AmmoStorage.GetInventorySlotAmmo(wielded.pItemData.slot).AmmoInPack:F0}";
        _out.WriteLine($"  carried: {carried}");
        _out.WriteLine($"  {DescribePrompt()}");
        _out.WriteLine($"  ghost: {DescribeGhost()}");
        _out.WriteLine($"  vanilla runs: worldInteractions={PlayerInteraction.UpdateWorldInteractionsRuns} packInteraction={Gear.ResourcePackFirstPerson.UpdateInteractionRuns}");
        var items = Items();
        foreach (var (name, container) in new[] { ("locker", Locker), ("box", Box), ("closedbox", ClosedBox) })
        {
            var slots = container.m_storage.m_storageSlots.Select((slot, i) =>
            {
                // A slot counts as taken when an active item lies within 5 cm of its pack anchor;
                // carried items are inactive and so ignored. Since all three anchors share a
                // centre, the box's Glow Stick shows as 2=Glow Stick.
                var occupant = items.FirstOrDefault(item => item.gameObject.activeInHierarchy && (item.transform.position - slot.ResourcePack.position).magnitude < 0.05f);
                return $"{i}={(occupant == null ? "free" : occupant.PublicName)}";
            });
            _out.WriteLine($"  {name} slots: {string.Join(" ", slots)}");
        }

        foreach (var item in items)
        {
            var sync = (LG_PickupItem_Sync)item.GetSyncComponent();
            // Picking an item up hides it, so carried items are inactive and print as in the
            // backpack; the rest print their world position and parent.
            var where = item.gameObject.activeInHierarchy
                ? $"at {item.transform.position} under {(item.transform.parent == null ? "the level" : item.transform.parent.gameObject.name)}"
                : "in the backpack";
            // Status and amount come from the item's sync; that custom amount is what PickUp
            // passes on when it takes a lying item.
            _out.WriteLine($"  item {item.PublicName} #{item.pItemData.replicatorID}: {sync.GetCurrentState().status} {where} amount={sync.GetCustomData().ammo:F0}{(item.container == null ? string.Empty : " stored in " + item.container.gameObject.name)}");
        }
    }
}
