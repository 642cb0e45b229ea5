using System;
using System.Collections.Generic;
using LevelGeneration;
using Player;
using UnityEngine;

namespace SelroTra.DropItemEverywhere;

/// <summary>
/// The per-slot runtime, built from the slot's <see cref="StorageSlot"/>
/// (pack / consumable / keycard anchors) and its hosting container.
/// Holds the tracked placed-item wrappers.
/// </summary>
internal sealed class ContainerSlotState
{
    /// <summary>
    /// Keyed by the wrapper's native pointer, so tracking the same pickup twice overwrites its
    /// entry instead of adding a second one.
    /// </summary>
    private readonly Dictionary<IntPtr, LG_PickupItem_Sync> _items = new();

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

    internal ResourceContainerSlot Marker { get; }

    internal LG_WeakResourceContainer Container { get; }

    internal LG_ResourceContainer_Storage? Storage { get; }

    internal StorageSlot? StorageSlot { get; }

    internal int SlotIndex { get; }

    internal IEnumerable<LG_PickupItem_Sync> Items => this._items.Values;

    /// <summary>True while the host container is open.</summary>
    internal bool IsOpen
    {
        get
        {
            if (this.Container == null)
            {
                return false;
            }
            if (this.Container.ISOpen)
            {
                return true;
            }
            // Falls back to the graphics status, because the container's own open flag alone does
            // not count as open here.
            return this.Container.m_graphics?.TryCast<LG_WeakResourceContainer_Graphics>()
                is LG_WeakResourceContainer_Graphics graphics
                && graphics.m_status == eResourceContainerStatus.Open;
        }
    }

    /// <summary>True when any inventory anchor this slot exposes can be resolved.</summary>
    internal bool HasAnyAnchor =>
        this.StorageSlot != null
        && (this.StorageSlot.ResourcePack != null
            || this.StorageSlot.Consumable != null
            || this.StorageSlot.Keycard != null);

    internal bool TryGetAnchor(InventorySlot inventorySlot, out Transform? anchor)
    {
        switch (inventorySlot)
        {
            case InventorySlot.ResourcePack:
                anchor = this.StorageSlot?.ResourcePack;
                break;
            case InventorySlot.Consumable:
                anchor = this.StorageSlot?.Consumable;
                break;
            // Keys and other in-pocket items use the keycard anchor.
            case InventorySlot.InPocket:
                anchor = this.StorageSlot?.Keycard;
                break;
            default:
                anchor = null;
                return false;
        }
        // A known inventory slot still fails when this storage slot has no matching anchor.
        return anchor != null;
    }

    internal Transform? GetAnchor(InventorySlot inventorySlot)
    {
        return this.TryGetAnchor(inventorySlot, out var anchor) ? anchor : null;
    }

    /// <summary>
    /// No tracked item is still placed in this slot, and none of its anchors
    /// already has a placed item resting in them. <paramref name="itemBeingPlaced" />
    /// is the item about to be laid down, excluded so it does not block itself.
    /// </summary>
    internal bool IsEmptyFor(LG_PickupItem_Sync? itemBeingPlaced = null)
    {
        foreach (var entry in this._items)
        {
            var tracked = entry.Value;
            if (tracked == null || tracked == itemBeingPlaced)
            {
                continue;
            }
            try
            {
                // Only a tracked item still placed in the level occupies the slot; one picked up
                // but not yet removed does not block it.
                if (tracked.GetCurrentState().status == ePickupItemStatus.PlacedInLevel)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                // A wrapper that can no longer be read is treated as gone.
            }
        }

        // Also scans the anchors themselves, so an item resting there that was never tracked still
        // makes the slot occupied.
        return !AnchorContainsItem(this.StorageSlot?.ResourcePack, itemBeingPlaced)
            && !AnchorContainsItem(this.StorageSlot?.Consumable, itemBeingPlaced)
            && !AnchorContainsItem(this.StorageSlot?.Keycard, itemBeingPlaced);
    }

    internal void ClearItems()
    {
        this._items.Clear();
    }

    internal void Track(LG_PickupItem_Sync item)
    {
        if (item == null)
        {
            return;
        }
        // Re-tracking an item is idempotent because the pointer key is reused.
        this._items[item.Pointer] = item;
    }

    internal void Remove(LG_PickupItem_Sync item)
    {
        if (item != null)
        {
            this._items.Remove(item.Pointer);
        }
    }

    internal string Describe(InventorySlot inventorySlot)
    {
        // Reads IsEmptyFor with no excluded item, so the item being placed counts against its own
        // slot here.
        return $"slot={this.SlotIndex} locker={this.Container != null && this.Container.m_isLocker} "
            + $"open={this.IsOpen} anchor={this.TryGetAnchor(inventorySlot, out _)} empty={this.IsEmptyFor()}";
    }

    /// <summary>True if a live placed item other than <paramref name="itemBeingPlaced" /> rests in <paramref name="anchor" />.</summary>
    private bool AnchorContainsItem(Transform? anchor, LG_PickupItem_Sync? itemBeingPlaced)
    {
        if (anchor == null)
        {
            return false;
        }

        // Includes inactive children, so a hidden placed item still counts as occupying the
        // anchor.
        foreach (var inLevel in anchor.GetComponentsInChildren<ItemInLevel>(true))
        {
            if (inLevel == null)
            {
                continue;
            }
            try
            {
                // Items whose sync component is not a pickup wrapper resolve to null and are
                // skipped.
                var sync = inLevel.GetSyncComponent()?.TryCast<LG_PickupItem_Sync>();
                if (sync != null
                    && sync != itemBeingPlaced
                    && sync.GetCurrentState().status == ePickupItemStatus.PlacedInLevel)
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // Ignore anything that does not resolve into a readable pickup.
            }
        }
        return false;
    }
}
