using System;
using System.Collections.Generic;
using UnityEngine;
using LevelGeneration;
using Player;
using Il2CppInterop.Runtime;

namespace SelroTra.DropItemEverywhere;

/// <summary>
/// Slot status of one container.
/// Tracks the pickup items stored in the slot of <see cref="ResourceContainerSlot"/>.
/// </summary>
sealed class ContainerSlotState
{
    /// <summary>The marker component of this slot.</summary>
    internal ResourceContainerSlot Marker { get; }
    /// <summary>The weak resource container this slot belongs to.</summary>
    internal LG_WeakResourceContainer Container { get; }
    /// <summary>The storage that this container has. It gives access to anchors for each slot.</summary>
    internal LG_ResourceContainer_Storage Storage { get; }
    /// <summary>Storage slot that holds the anchors of this slot.</summary>
    internal StorageSlot StorageSlot { get; }
    /// <summary>Slot index of <c>Storage.Slots</c>. Used for logging.</summary>
    internal int SlotIndex { get; }

    /// <summary>Still stored items in this slot. Key is the pickup item pointer.</summary>
    private readonly Dictionary<nint, LG_PickupItem_Sync> _items = new();
    /// <summary>
    /// Keyed by native pointer so different managed wrappers of the same pickup share one entry;
    /// tracking an item twice just overwrites it.
    /// </summary>
    internal IEnumerable<LG_PickupItem_Sync> Items => _items.Values;

    /// <summary>Whether the container is open.</summary>
    internal bool IsOpen
    {
        get
        {
            if (Container == null)
            {
                return false;
            }

            // ISOpen may still be false while the graphics already show Opened; either one counts
            // as open.
            if (Container.ISOpen)
            {
                return true;
            }

            // Graphics that are not the weak-container kind give false here.
            var graphics = Container.m_graphics?.TryCast<LG_WeakResourceContainer_Graphics>();
            return graphics != null && graphics.m_status == eResourceContainerStatus.Opened;
        }
    }

    /// <summary>Whether there are any anchors for supported slots. If there is no anchor, deposit and place are not possible for itself.</summary>
    internal bool HasAnyAnchor
    {
        get
        {
            // The == null checks use Unity's overload, so destroyed anchors count as absent.
            return StorageSlot != null
                && (!(StorageSlot.ResourcePack == null) || !(StorageSlot.Consumable == null) || !(StorageSlot.Keycard == null));
        }
    }

    internal ContainerSlotState(
        ResourceContainerSlot marker,
        LG_WeakResourceContainer container,
        LG_ResourceContainer_Storage storage,
        StorageSlot slot,
        int slotIndex)
    {
        Marker = marker;
        Container = container;
        Storage = storage;
        StorageSlot = slot;
        SlotIndex = slotIndex;
    }

    /// <summary>
    /// Transform as the destination anchor of the inventory slot.
    /// Resourcepack / consumable / keycard are the supported slots.
    /// </summary>
    internal bool TryGetAnchor(InventorySlot inventorySlot, out Transform anchor)
    {
        // The enum is compared as int against DropPolicy's constants, so those must match the
        // InventorySlot values.
        var slot = (int)inventorySlot;
        switch (slot)
        {
            case DropPolicy.ResourcePackSlot:
                anchor = StorageSlot?.ResourcePack;
                return anchor != null;
            case DropPolicy.ConsumableSlot:
                anchor = StorageSlot?.Consumable;
                return anchor != null;
            case DropPolicy.KeycardSlot:
                anchor = StorageSlot?.Keycard;
                return anchor != null;
            default:
                anchor = null;
                return false;
        }
    }

    /// <summary>Inventory slot anchor transform (used as destination when dropping).</summary>
    internal Transform GetAnchor(InventorySlot inventorySlot)
    {
        return TryGetAnchor(inventorySlot, out var anchor) ? anchor : null;
    }

    /// <summary>
    /// Whether it is possible to place items in the slot.
    /// <paramref name="itemBeingPlaced"/> is excluded from the empty check.
    /// </summary>
    internal bool IsEmptyFor(LG_PickupItem_Sync itemBeingPlaced = null)
    {
        // Tracked Items are occupied
        foreach (var kv in _items)
        {
            var item = kv.Value;
            // Skipping the item being placed lets it be re-placed into the slot it already
            // occupies.
            if (item == null || item == itemBeingPlaced)
            {
                continue;
            }

            try
            {
                // Only PlacedInLevel occupies; a tracked item that was picked up again frees the
                // slot without leaving the dictionary.
                if (item.GetCurrentState().status
                    == ePickupItemStatus.PlacedInLevel)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                // If the state of pickup cannot be read, it is treated as empty here
            }
        }
        // An item placed under any anchor occupies the slot
        return !AnchorContainsItem(
            StorageSlot?.ResourcePack, itemBeingPlaced)
            && !AnchorContainsItem(StorageSlot?.Consumable, itemBeingPlaced)
            && !AnchorContainsItem(StorageSlot?.Keycard, itemBeingPlaced);
    }

    internal void ClearItems()
    {
        // Only the tracked set is cleared; items still parented under an anchor keep blocking
        // IsEmptyFor.
        _items.Clear();
    }

    internal void Track(LG_PickupItem_Sync item)
    {
        if (item == null)
        {
            return;
        }

        _items[item.Pointer] = item;
    }

    internal void Remove(LG_PickupItem_Sync item)
    {
        if (item == null)
        {
            return;
        }

        _items.Remove(item.Pointer);
    }

    /// <summary>One line description (for debugging log).</summary>
    internal string Describe(InventorySlot inventorySlot)
    {
        var hasAnchor = TryGetAnchor(inventorySlot, out _);
        // No item is excluded here, so an item being placed shows as occupying its own slot.
        return
            $"slot={SlotIndex} locker={Container != null && Container.m_isLocker} open={IsOpen} anchor={hasAnchor} empty={IsEmptyFor()}";
    }

    private bool AnchorContainsItem(
        Transform anchor,
        LG_PickupItem_Sync itemBeingPlaced)
    {
        if (anchor == null)
        {
            return false;
        }

        // Inactive children are searched too; they block only if their state reads PlacedInLevel.
        var itemsInLevel = anchor.GetComponentsInChildren<ItemInLevel>(true);
        foreach (var itemInLevel in itemsInLevel)
        {
            if (itemInLevel == null)
            {
                continue;
            }

            try
            {
                var sync = itemInLevel.GetSyncComponent();
                var pickup = sync != null ? sync.TryCast<LG_PickupItem_Sync>() : null;
                if (pickup != null
                    && pickup != itemBeingPlaced
                    && pickup.GetCurrentState().status
                    == ePickupItemStatus.PlacedInLevel)
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // Items whose state cannot be read are skipped
            }
        }

        return false;
    }
}
