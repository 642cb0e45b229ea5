using LevelGeneration;
using Player;
using UnityEngine;

namespace SelroTra.DropItemEverywhere;

// Simulates placing/dropping the currently wielded item at a chosen location, through the
// synchronized pickup component of the item so every client sees the same placement.
internal static partial class ItemDropper
{
    // True while a resource pack's timed apply interaction is running; the carried item may not be
    // placed then. Best-effort cast: any other item simply reports false.
    internal static bool IsPackUseActive(ItemEquippable wieldedItem)
    {
        if (wieldedItem == null)
        {
            return false;
        }

        // The cast yields null for any item that is not a resource pack, so those items report
        // false.
        Gear.ResourcePackFirstPerson pack = wieldedItem.TryCast<Gear.ResourcePackFirstPerson>();
        return pack != null &&
            pack.m_interactApplyResource != null &&
            pack.m_interactApplyResource.TimerIsActive;
    }

    // The item must allow player interaction and must not be in the middle of a pack use.
    internal static bool IsItemUsable(ItemEquippable wieldedItem)
    {
        return wieldedItem != null &&
            wieldedItem.AllowPlayerInteraction &&
            !IsPackUseActive(wieldedItem);
    }

    // Moves the wielded item into the slot's container. The payload is built from
    // iPickupItemSync.GetCustomData() of the item itself.
    internal static bool TryDropToContainer(PlayerAgent player, ContainerSlotState slot, out string failure)
    {
        failure = null;
        if (player == null || player.Inventory == null || slot is null)
        {
            failure = "missing player/inventory/slot";
            return false;
        }

        ItemEquippable wieldedItem = player.Inventory.WieldedItem;
        if (!TryGetInventorySlot(wieldedItem, out InventorySlot inventorySlot))
        {
            failure = $"unsupported wielded item ({(wieldedItem == null ? "null" : wieldedItem.PublicName)})";
            return false;
        }

        if (!slot.IsOpen)
        {
            failure = "container is not open";
            return false;
        }

        // The anchor depends on the kind of inventory slot, so a container slot may have no anchor
        // for the carried kind.
        if (!slot.TryGetAnchor(inventorySlot, out Transform anchor))
        {
            failure = $"slot {slot.SlotIndex} has no anchor for {inventorySlot}";
            return false;
        }

        // Another item can land in the slot between the eligibility poll and the keypress.
        if (!slot.IsEmptyFor(null))
        {
            failure = $"slot {slot.SlotIndex} is occupied";
            return false;
        }

        // Every check runs before AttemptPickupInteraction, the only call with side effects. A
        // failing check therefore leaves the item in the player's hand.
        if (!IsItemUsable(wieldedItem))
        {
            failure = "wielded item cannot be interacted with right now";
            return false;
        }

        // The placement has to go through the synchronized pickup component, or other clients
        // would not see it.
        if (!TryGetPickupSync(wieldedItem, out iPickupItemSync sync))
        {
            failure = "no synchronized pickup component for the carried item";
            return false;
        }

        // Copy the item's REMAINING ammo, not the count on its prefab.
        Player.pItemData_Custom customData = CopyRemainingAmmo(sync.GetCustomData(), inventorySlot);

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

    // Free-ground placement at the given position and rotation, on the player's course node.
    internal static bool TryDropToSurface(PlayerAgent player, Vector3 position, Quaternion rotation, out string failure)
    {
        failure = null;
        if (player == null || player.Inventory == null)
        {
            failure = "missing player/inventory";
            return false;
        }

        // A surface drop is attached to the player's course node, while a container drop uses the
        // container's SpawnNode.
        if (player.CourseNode is null)
        {
            failure = "player has no course node";
            return false;
        }

        ItemEquippable wieldedItem = player.Inventory.WieldedItem;
        if (!TryGetInventorySlot(wieldedItem, out InventorySlot inventorySlot))
        {
            failure = $"unsupported wielded item ({(wieldedItem == null ? "null" : wieldedItem.PublicName)})";
            return false;
        }

        if (!IsItemUsable(wieldedItem))
        {
            failure = "wielded item cannot be interacted with right now";
            return false;
        }

        if (!TryGetPickupSync(wieldedItem, out iPickupItemSync sync))
        {
            failure = "no synchronized pickup component for the carried item";
            return false;
        }

        // Snapshot the remaining ammo before the drop.
        Player.pItemData_Custom customData = CopyRemainingAmmo(sync.GetCustomData(), inventorySlot);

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

    internal static bool TryGetPickupSync(ItemEquippable wieldedItem, out iPickupItemSync sync)
    {
        sync = null;
        if (wieldedItem == null)
        {
            return false;
        }

        // Resolve the level item that belongs to the carried item and take its sync component.
        Item item = null;
        // This fails when the carried item has no counterpart item in the level. The drop is then
        // refused.
        if (!Player.PlayerBackpackManager.TryGetItemInLevelFromItemData(
                wieldedItem.Get_pItemData(), ref item))
        {
            return false;
        }

        // The cast yields null when the level item is not an ItemInLevel, so there is no sync
        // component to use.
        LevelGeneration.ItemInLevel itemInLevel = item.TryCast<LevelGeneration.ItemInLevel>();
        if (itemInLevel == null)
        {
            return false;
        }

        sync = itemInLevel.GetSyncComponent();
        return sync is not null;
    }

    // Resource packs and consumables carry the item's own remaining AmmoInPack from its current
    // inventory slot; the custom data stays unchanged when the backpack ammo storage is unavailable.
    private static Player.pItemData_Custom CopyRemainingAmmo(
        Player.pItemData_Custom customData,
        InventorySlot inventorySlot)
    {
        // Only these two slot kinds carry uses. Every other item keeps the custom data exactly as
        // GetCustomData returned it.
        if (inventorySlot is not (InventorySlot.ResourcePack or InventorySlot.Consumable))
        {
            return customData;
        }

        Player.PlayerBackpack backpack = Player.PlayerBackpackManager.LocalBackpack;
        if (backpack?.AmmoStorage is not null)
        {
            // The ammo is taken from the slot's live ammo storage. A pack with 2 of 4 uses left
            // therefore drops with 2, not 4.
            customData.ammo = backpack.AmmoStorage.GetInventorySlotAmmo(inventorySlot).AmmoInPack;
        }

        return customData;
    }
}
