using GameData;
using Gear;
using LevelGeneration;
using Player;
using UnityEngine;

namespace SelroTra.DropItemEverywhere;

/// <summary>
/// Resolves the wielded item to its level <see cref="Item"/> and places it through its synchronised pickup, so
/// the placement is replicated to every client.
/// </summary>
internal static partial class ItemDropper
{
    /// <summary>
    /// Whether the wielded item is a resource pack whose apply interaction is currently timing.
    /// </summary>
    internal static bool IsPackUseActive(ItemEquippable item)
    {
        if (item == null)
        {
            return false;
        }

        // TryCast returns null for any item that is not a resource pack, so other items report no
        // active use.
        ResourcePackFirstPerson pack = item.TryCast<ResourcePackFirstPerson>();
        return pack != null
            && pack.m_interactApplyResource != null
            && pack.m_interactApplyResource.TimerIsActive;
    }

    /// <summary>
    /// The cheap local gates: allowed to interact, not an active resource-pack use. Used to decide whether a
    /// drop action is worth attempting; <see cref="TryGetPickupSync"/> follows regardless.
    /// </summary>
    internal static bool IsItemUsable(ItemEquippable item)
    {
        return item != null && item.AllowPlayerInteraction && !IsPackUseActive(item);
    }

    /// <summary>
    /// Drops the carried item into the open container's slot, keeping its remaining uses. Returns false with a
    /// reason when the drop cannot be attempted.
    /// </summary>
    internal static bool TryDropToContainer(PlayerAgent player, ContainerSlotState slot, out string failure)
    {
        failure = null;

        if (player == null || player.Inventory == null || slot == null)
        {
            failure = "missing player/inventory/slot";
            return false;
        }

        ItemEquippable wielded = player.Inventory.WieldedItem;
        if (!TryGetInventorySlot(wielded, out InventorySlot inventorySlot))
        {
            failure = "unsupported wielded item (" + (wielded == null ? "null" : wielded.PublicName) + ")";
            return false;
        }

        if (!slot.IsOpen)
        {
            failure = "container is not open";
            return false;
        }

        // The anchor is looked up per inventory slot type, so one container slot can accept some
        // item kinds and refuse others.
        if (!slot.TryGetAnchor(inventorySlot, out Transform anchor))
        {
            failure = $"slot {slot.SlotIndex} has no anchor for {inventorySlot}";
            return false;
        }

        // Passing null checks emptiness without excluding any item, so any occupant blocks the
        // drop.
        if (!slot.IsEmptyFor(null))
        {
            failure = $"slot {slot.SlotIndex} is occupied";
            return false;
        }

        // Checked after the slot checks, so failure text names container problems first.
        if (!IsItemUsable(wielded))
        {
            failure = "wielded item cannot be interacted with right now";
            return false;
        }

        if (!TryGetPickupSync(wielded, out iPickupItemSync sync))
        {
            failure = "no synchronized pickup component for the carried item";
            return false;
        }

        // Remaining uses come from the local backpack, so the placed item keeps what the player
        // actually has left rather than its original amount.
        pItemData_Custom customData = CopyRemainingAmmo(sync.GetCustomData(), inventorySlot);
        // Placing through the pickup sync makes the game replicate the placement to every client
        // instead of moving the object locally.
        sync.AttemptPickupInteraction(
            ePickupItemInteractionType.Place,
            player.Owner,
            customData,
            anchor.position,
            anchor.rotation,
            slot.Container.SpawnNode,
            false,
            false);

        return true;
    }

    /// <summary>
    /// Drops the carried item as a normal networked world item at the given position in the player's course node.
    /// </summary>
    internal static bool TryDropToSurface(PlayerAgent player, Vector3 position, Quaternion rotation, out string failure)
    {
        failure = null;

        if (player == null || player.Inventory == null)
        {
            failure = "missing player/inventory";
            return false;
        }

        if (player.CourseNode == null)
        {
            failure = "player has no course node";
            return false;
        }

        ItemEquippable wielded = player.Inventory.WieldedItem;
        if (!TryGetInventorySlot(wielded, out InventorySlot inventorySlot))
        {
            failure = "unsupported wielded item (" + (wielded == null ? "null" : wielded.PublicName) + ")";
            return false;
        }

        if (!IsItemUsable(wielded))
        {
            failure = "wielded item cannot be interacted with right now";
            return false;
        }

        if (!TryGetPickupSync(wielded, out iPickupItemSync sync))
        {
            failure = "no synchronized pickup component for the carried item";
            return false;
        }

        pItemData_Custom customData = CopyRemainingAmmo(sync.GetCustomData(), inventorySlot);
        sync.AttemptPickupInteraction(
            ePickupItemInteractionType.Place,
            player.Owner,
            customData,
            position,
            rotation,
            player.CourseNode,
            true,
            false);

        return true;
    }

    private static bool TryGetPickupSync(ItemEquippable wieldedItem, out iPickupItemSync sync)
    {
        sync = null;

        if (wieldedItem == null)
        {
            return false;
        }

        // The wielded equippable is only a first-person view; the networked world item has to be
        // found from its item data.
        if (!PlayerBackpackManager.TryGetItemInLevelFromItemData(wieldedItem.Get_pItemData(), out Item itemInLevel))
        {
            return false;
        }

        // Only ItemInLevel carries the sync component, so any other Item kind cannot be dropped.
        ItemInLevel pickup = itemInLevel.TryCast<ItemInLevel>();
        if (pickup == null)
        {
            return false;
        }

        sync = pickup.GetSyncComponent();
        return sync != null;
    }

    /// <summary>
    /// For resource packs and consumables, uses the slot's current remaining amount from the local backpack rather
    /// than the stale value recorded in the item's custom data.
    /// </summary>
    private static pItemData_Custom CopyRemainingAmmo(pItemData_Custom customData, InventorySlot inventorySlot)
    {
        // Only packs and consumables carry a remaining amount; other items keep their custom data
        // unchanged.
        if (inventorySlot != InventorySlot.ResourcePack && inventorySlot != InventorySlot.Consumable)
        {
            return customData;
        }

        PlayerBackpack backpack = PlayerBackpackManager.LocalBackpack;
        // Without a local backpack, the recorded amount is kept as a fallback.
        if (backpack?.AmmoStorage != null)
        {
            customData.ammo = backpack.AmmoStorage.GetInventorySlotAmmo(inventorySlot).AmmoInPack;
        }

        return customData;
    }

}
