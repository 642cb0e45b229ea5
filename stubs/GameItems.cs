// Stand-in for the game's items (global namespace, GameData, Gear, Player): item data blocks,
// level and first-person items, the local player's inventory, backpack and ammo storage, item
// spawning with its prefab tables, and the layer constants.
using System.Collections.Generic;
using System.Linq;
using GameData;
using LevelGeneration;
using Player;
using UnityEngine;

public class Item : MonoBehaviour
{
    public string PublicName => ItemDataBlock?.publicName;
    public pItemData pItemData { get; internal set; }
    public ItemDataBlock ItemDataBlock { get; internal set; }
}

public class ItemEquippable : Item
{
    public bool AllowPlayerInteraction { get; set; } = true;

    public pItemData Get_pItemData() => pItemData;
}

public enum ItemMode
{
    FirstPerson,
    Pickup,
    Preview
}

public static class LayerManager
{
    public static int LAYER_INTERACTION = 14;
    public static int MASK_TRIPMINE_CAMERARAY = 1 << 0;
    public static int MASK_TRIPMINE_PLACEMENT_BLOCKERS = 1 << 0;

    // The layer of pickup colliders, which the player's world interaction aims at.
    public static int LAYER_PICKUP = 12;
}

public static class ItemSpawnManager
{
    private static uint _nextReplicatorId;

    public static Dictionary<uint, List<GameObject>>[] m_loadedPrefabsPerItemMode { get; } =
        { new(), new(), new() };

    public static bool ReadyToSpawnItems { get; set; } = true;

    // Stands in for a spawn whose result is lost on the way back (null) or that reports something
    // else; tests set it, the game never does.
    public static System.Func<Item, Item> SpawnResultFilter { get; set; }

    // Builds the pickup and preview prefabs of an item, as loading the level does.
    public static void LoadPrefabs(ItemDataBlock block)
    {
        foreach (var mode in new[] { ItemMode.Pickup, ItemMode.Preview })
        {
            var prefab = new GameObject(block.publicName, false);
            prefab.AddComponent<BoxCollider>().size = block.size;
            prefab.AddComponent<Rigidbody>();
            var renderer = prefab.AddComponent<Renderer>();
            renderer.localBounds = new Bounds(Vector3.zero, block.size);
            renderer.sharedMaterials = new[] { new Material { name = block.publicName, shader = Shader.Find("Standard"), color = new Color(1f, 1f, 1f, 1f) } };
            m_loadedPrefabsPerItemMode[(int)mode][block.persistentID] = new List<GameObject> { prefab };
        }
    }

    public static bool ItemHasMode(uint itemId, ItemMode mode) =>
        m_loadedPrefabsPerItemMode[(int)mode].ContainsKey(itemId);

    // A pickup in the level: collider, renderer, ItemInLevel and its sync, lying where it was spawned.
    public static Item SpawnItem(uint itemId, ItemMode mode, Vector3 position, Quaternion rotation, bool setupSync, pItemData data, Transform parent)
    {
        if (!ReadyToSpawnItems || mode != ItemMode.Pickup || !ItemHasMode(itemId, mode))
        {
            return null;
        }

        var block = ItemDataBlock.GetBlock(itemId);
        var go = GameObject.Clone(m_loadedPrefabsPerItemMode[(int)mode][itemId][0], null);
        go.layer = LayerManager.LAYER_PICKUP;
        go.transform.SetParent(parent, false);
        go.transform.position = position;
        go.transform.rotation = rotation;
        data.itemID_gearCRC = itemId;
        data.replicatorID = ++_nextReplicatorId;
        var inLevel = go.AddComponent<ItemInLevel>();
        inLevel.ItemDataBlock = block;
        inLevel.pItemData = data;
        var sync = go.AddComponent<LG_PickupItem_Sync>();
        sync.item = inLevel;
        sync.Place(data.custom, position, rotation);
        if (setupSync)
        {
            sync.Setup();
        }

        return SpawnResultFilter == null ? inLevel : SpawnResultFilter(inLevel);
    }
}

namespace GameData
{
    public sealed class ItemDataBlock
    {
        private static readonly Dictionary<uint, ItemDataBlock> Blocks = new();

        public ItemDataBlock(uint persistentID, string publicName, InventorySlot inventorySlot, Vector3 size)
        {
            this.persistentID = persistentID;
            this.publicName = publicName;
            this.inventorySlot = inventorySlot;
            this.size = size;
            Blocks[persistentID] = this;
        }

        public uint persistentID { get; }
        public string publicName { get; }
        public InventorySlot inventorySlot { get; }
        public Vector3 size { get; }

        public static ItemDataBlock GetBlock(uint persistentID) => Blocks.TryGetValue(persistentID, out var block) ? block : null;
    }
}

namespace Gear
{
    public sealed class Interact_Timed
    {
        public bool TimerIsActive { get; set; }
    }

    public sealed class ResourcePackFirstPerson : ItemEquippable
    {
        // How often the game's own pack interaction ran, for the host to show.
        public static int UpdateInteractionRuns;

        public Interact_Timed m_interactApplyResource { get; } = new();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void UpdateInteraction()
        {
            UpdateInteractionRuns++;
        }

        private void Update() => UpdateInteraction();
    }
}

namespace Player
{
    public enum InventorySlot
    {
        None = 0,
        GearStandard = 1,
        GearSpecial = 2,
        GearMelee = 3,
        ResourcePack = 4,
        Consumable = 5,
        GearClass = 6,
        InPocket = 7
    }

    public struct pItemData_Custom
    {
        public float ammo;
    }

    public struct pItemData
    {
        public uint itemID_gearCRC;
        public InventorySlot slot;
        public pItemData_Custom custom;

        // Which level item this data belongs to.
        public uint replicatorID;
    }

    public sealed class InventorySlotAmmo
    {
        public float AmmoInPack { get; set; }
    }

    public sealed class PlayerAmmoStorage
    {
        private readonly Dictionary<InventorySlot, InventorySlotAmmo> _slots = new();

        public InventorySlotAmmo GetInventorySlotAmmo(InventorySlot slot)
        {
            if (!_slots.TryGetValue(slot, out var ammo))
            {
                _slots[slot] = ammo = new InventorySlotAmmo();
            }

            return ammo;
        }
    }

    public sealed class PlayerBackpack
    {
        internal readonly Dictionary<InventorySlot, ItemInLevel> Items = new();

        public PlayerBackpack(PlayerAgent owner)
        {
            Owner = owner;
        }

        public PlayerAgent Owner { get; }
        public PlayerAmmoStorage AmmoStorage { get; } = new();

        public ItemInLevel GetItem(InventorySlot slot) => Items.TryGetValue(slot, out var item) ? item : null;

        internal void Take(ItemInLevel item, float ammo)
        {
            var slot = item.pItemData.slot;
            Items[slot] = item;
            AmmoStorage.GetInventorySlotAmmo(slot).AmmoInPack = ammo;
            Owner.Inventory.Wield(item);
        }

        internal void Release(ItemInLevel item)
        {
            var slot = item.pItemData.slot;
            if (GetItem(slot) != item)
            {
                return;
            }

            Items.Remove(slot);
            AmmoStorage.GetInventorySlotAmmo(slot).AmmoInPack = 0f;
            Owner.Inventory.Unwield(item);
        }
    }

    public static class PlayerBackpackManager
    {
        public static PlayerBackpack LocalBackpack { get; set; }

        // Finds the level item, carried or lying, that the data was made from.
        public static bool TryGetItemInLevelFromItemData(pItemData data, ref Item item)
        {
            var found = GameObject.Scene.SelectMany(g => g.Components.OfType<ItemInLevel>())
                .FirstOrDefault(i => i.pItemData.replicatorID == data.replicatorID);
            item = found;
            return found != null;
        }
    }

    public sealed class PlayerInventory
    {
        private readonly PlayerAgent _owner;

        public PlayerInventory(PlayerAgent owner)
        {
            _owner = owner;
        }

        public ItemEquippable WieldedItem { get; private set; }

        // The first-person copy of a carried item, held in front of the camera.
        internal void Wield(ItemInLevel source)
        {
            if (WieldedItem != null)
            {
                Object.Destroy(WieldedItem.gameObject);
            }

            var block = source.ItemDataBlock;
            var go = new GameObject(block.publicName + " (first person)");
            go.transform.SetParent(_owner.transform, false);
            go.transform.localPosition = new Vector3(0.2f, 1.3f, 0.4f);
            go.AddComponent<Renderer>().localBounds = new Bounds(Vector3.zero, block.size);
            var item = block.inventorySlot == InventorySlot.ResourcePack
                ? go.AddComponent<Gear.ResourcePackFirstPerson>()
                : go.AddComponent<ItemEquippable>();
            item.ItemDataBlock = block;
            item.pItemData = source.pItemData;
            WieldedItem = item;
        }

        internal void Unwield(ItemInLevel source)
        {
            if (WieldedItem != null && WieldedItem.pItemData.replicatorID == source.pItemData.replicatorID)
            {
                Object.Destroy(WieldedItem.gameObject);
                WieldedItem = null;
            }
        }
    }
}
