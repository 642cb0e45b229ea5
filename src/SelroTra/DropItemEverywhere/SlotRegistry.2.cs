/*
 * Maps each slot marker to its ContainerSlotState, keyed by native pointers, and keeps reverse
 * indexes from containers and from placed pickups to those states. Lookups resolve a slot in three
 * ways: from a raycast along the player's crosshair, from a tiny sphere overlap at a world point,
 * or from an item's recorded link before falling back to overlap. Hooks around pickup state
 * changes keep the maps consistent. Placing an item into a matching slot tracks it, sets its
 * ItemInLevel container to the slot's storage and reparents it under the marker. Picking it up or
 * destroying it drops the link. After a recall, all links are cleared and rebuilt from every
 * pickup in the scene.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LevelGeneration;
using Player;
using UnityEngine;

namespace SelroTra.DropItemEverywhere;

/// <summary>
/// One <see cref="ContainerSlotState"/> per <see cref="ResourceContainerSlot"/>.
/// </summary>
internal static class SlotRegistry
{
    /// <summary>
    /// Keys are native object pointers, so any managed wrapper of the same marker finds the same
    /// entry.
    /// </summary>
    private static readonly Dictionary<IntPtr, ContainerSlotState> StatesByMarker = new();
    /// <summary>
    /// Groups slot states by their host container; a container's entry is removed once its last
    /// state is unregistered.
    /// </summary>
    private static readonly Dictionary<IntPtr, List<ContainerSlotState>> StatesByContainer = new();

    // Placed-item wrapper -> slot.
    private static readonly Dictionary<IntPtr, ContainerSlotState> StatesByItem = new();

    private static int _containersLogged;

    /// <summary>
    /// Bitmask for the interaction layer, for example layer 9 gives 1 &lt;&lt; 9 = 512. A negative
    /// layer index yields 0, which TryGetSlotTarget and TryFindAt treat as failure.
    /// </summary>
    internal static int InteractionLayerMask =>
        LayerManager.LAYER_INTERACTION >= 0 ? 1 << LayerManager.LAYER_INTERACTION : 0;

    // --- diagnostics helpers ----------------------------------------------

    private static string ContainerSlotStateSummary(List<ContainerSlotState> states)
    {
        if (states.Count == 0)
        {
            return "none";
        }
        var state = states[0];
        var storage = state.StorageSlot;
        return $"pack={storage.ResourcePack != null} consumable={storage.Consumable != null} "
            + $"keycard={storage.Keycard != null}";
    }

    // --- lookup -----------------------------------------------------------

    internal static bool TryGetState(ResourceContainerSlot? marker, out ContainerSlotState? state)
    {
        // Set first so the out value is null when the marker itself is null.
        state = null;
        return marker != null && StatesByMarker.TryGetValue(marker.Pointer, out state);
    }

    /// <summary>
    /// The slot under the player's crosshair, resolved by a raycast on the
    /// <see cref="LayerManager.LAYER_INTERACTION" /> layer within the configured reach.
    /// </summary>
    internal static bool TryGetSlotTarget(
        Player.PlayerAgent? player,
        out ContainerSlotState? state,
        out RaycastHit hit)
    {
        state = null;
        hit = default;

        int mask = InteractionLayerMask;
        if (player == null || player.FPSCamera == null || mask == 0)
        {
            return false;
        }

        // The configured reach is clamped to 0.25–5 metres; for example, 10 becomes 5 and 0.1
        // becomes 0.25.
        var range = Mathf.Clamp(Plugin.ContainerReachMeters.Value, 0.25f, 5f);
        // Trigger colliders count as hits here. Only the nearest hit along the ray is used, so a
        // closer interaction collider without a registered marker hides any slot behind it.
        if (!Physics.Raycast(
                player.FPSCamera.Position,
                player.FPSCamera.Forward,
                out hit,
                range,
                mask,
                QueryTriggerInteraction.Collide)
            || hit.collider == null)
        {
            return false;
        }

        // The hit counts only if its collider carries a marker that is present in StatesByMarker.
        return TryGetState(hit.collider.GetComponent<ResourceContainerSlot>(), out state);
    }

    /// <summary>True when <see cref="TryGetSlotTarget" /> finds a registered slot.</summary>
    internal static bool IsAnySlotTargeted(Player.PlayerAgent? player)
    {
        return TryGetSlotTarget(player, out _, out _);
    }

    /// <summary>
    /// Registered slot whose collider overlaps a small sphere at <paramref name="position" />.
    /// </summary>
    internal static bool TryFindAt(Vector3 position, out ContainerSlotState? state)
    {
        state = null;
        int mask = InteractionLayerMask;
        if (mask == 0)
        {
            return false;
        }

        // Uses a 0.025 m sphere; the first overlapping collider with a registered marker wins, in
        // the order Physics returns them.
        foreach (var collider in Physics.OverlapSphere(position, 0.025f, mask, QueryTriggerInteraction.Collide))
        {
            if (collider != null && TryGetState(collider.GetComponent<ResourceContainerSlot>(), out state))
            {
                return true;
            }
        }
        state = null;
        return false;
    }

    /// <summary>
    /// Which registered slot the item currently sits in, by the recorded
    /// item-to-slot link, falling back to a collider overlap at its position.
    /// </summary>
    internal static bool TryFindForItem(LG_PickupItem_Sync? item, out ContainerSlotState? state)
    {
        state = null;
        if (item == null)
        {
            return false;
        }
        // The recorded link wins over geometry, so an item keeps its slot even if its position no
        // longer overlaps that slot's collider.
        if (StatesByItem.TryGetValue(item.Pointer, out state))
        {
            return true;
        }
        return TryFindAt(item.transform.position, out state);
    }

    // --- lifecycle --------------------------------------------------------

    /// <summary>
    /// Clears all tracked items after a recall and re-tracks every pickup
    /// currently placed in a registered slot.
    /// </summary>
    internal static void RescanAfterRecall()
    {
        // Both the per-slot item sets and the global item index are emptied, so no link from
        // before the recall survives.
        foreach (var entry in StatesByMarker)
        {
            entry.Value.ClearItems();
        }
        StatesByItem.Clear();
        // Each active pickup in the scene is reconsidered; OnItemSetup keeps only placed items
        // that sit in a slot with an anchor matching their inventory slot.
        foreach (var item in UnityEngine.Object.FindObjectsOfType<LG_PickupItem_Sync>())
        {
            OnItemSetup(item);
        }
        Plugin.Diag($"container slot registry rebuilt after recall ({StatesByMarker.Count} slots).");
    }

    /// <summary>
    /// Removes a marker's state from all three indexes. Items it held lose their item-to-slot link
    /// and become untracked. Null or unknown markers are ignored.
    /// </summary>
    internal static void Unregister(ResourceContainerSlot? marker)
    {
        if (marker == null || !StatesByMarker.TryGetValue(marker.Pointer, out var state))
        {
            return;
        }

        StatesByMarker.Remove(marker.Pointer);
        if (state.Container != null)
        {
            var containerPtr = state.Container.Pointer;
            if (StatesByContainer.TryGetValue(containerPtr, out var states))
            {
                states.Remove(state);
                if (states.Count == 0)
                {
                    StatesByContainer.Remove(containerPtr);
                }
            }
        }

        // Links must be dropped before ClearItems, because ClearItems empties the set that lists
        // which items to unlink.
        foreach (var item in state.Items)
        {
            if (item != null)
            {
                StatesByItem.Remove(item.Pointer);
            }
        }
        state.ClearItems();
    }

    /// <summary>
    /// Tag items that spawned into a storage.
    /// </summary>
    internal static void OnStorageContentSpawned(LG_ResourceContainer_Storage? storage)
    {
        if (storage == null)
        {
            return;
        }
        // Passing true includes inactive children; each item still has to pass OnItemSetup's
        // checks.
        foreach (var item in storage.GetComponentsInChildren<LG_PickupItem_Sync>(true))
        {
            OnItemSetup(item);
        }
    }

    /// <summary>
    /// Tracks a placed pickup that sits in a registered slot with a matching anchor.
    /// </summary>
    internal static void OnItemSetup(LG_PickupItem_Sync? item)
    {
        // Only items currently in the PlacedInLevel state are considered; everything else is left
        // untouched.
        if (item == null || item.GetCurrentState().status != ePickupItemStatus.PlacedInLevel)
        {
            return;
        }
        // All three conditions must hold: a registered slot overlaps the item, the item maps to an
        // inventory slot, and this slot has an anchor for that inventory slot. Occupancy is not
        // checked here, unlike placement in BeforeItemStateChange, so existing contents are
        // tracked even when several share one slot.
        if (TryFindAt(item.transform.position, out var state)
            && ItemDropper.TryGetInventorySlot(item.item, out var inventorySlot)
            && state!.TryGetAnchor(inventorySlot, out _))
        {
            TrackItem(state, item);
            MarkStoredInContainer(item, state);
            ParentToSlot(state, item);
        }
    }

    /// <summary>Placement-time bookkeeping before the new state is applied.</summary>
    internal static void BeforeItemStateChange(LG_PickupItem_Sync? item, pPickupItemState newState)
    {
        // Updates flagged updateCustomDataOnly are ignored by this bookkeeping.
        if (item == null || newState.updateCustomDataOnly)
        {
            return;
        }

        // On pickup, the ItemInLevel container is cleared and the slot link is dropped before the
        // new state applies.
        if (newState.status == ePickupItemStatus.PickedUp)
        {
            ClearStoredInContainer(item);
            RemoveItem(item);
            return;
        }
        if (newState.status != ePickupItemStatus.PlacedInLevel)
        {
            return;
        }
        // Only when the item is entering a free slot with a matching anchor.
        if (TryFindAt(newState.placement.position, out var state)
            && ItemDropper.TryGetInventorySlot(item.item, out var inventorySlot)
            && state!.TryGetAnchor(inventorySlot, out _)
            && state.IsEmptyFor(item))
        {
            // The lookup above used the incoming placement position because the new state is not
            // applied yet. Tracking happens only when IsEmptyFor(item) finds the slot free apart
            // from this item. Reparenting waits for AfterItemStateChange.
            TrackItem(state, item);
            MarkStoredInContainer(item, state);
        }
    }

    /// <summary>
    /// Bookkeeping after the new state is applied.
    /// </summary>
    internal static void AfterItemStateChange(LG_PickupItem_Sync? item, pPickupItemState newState)
    {
        if (item == null || newState.updateCustomDataOnly)
        {
            return;
        }

        switch (newState.status)
        {
            case ePickupItemStatus.PlacedInLevel:
                {
                    // After placement, the link recorded by BeforeItemStateChange is found first;
                    // without one, an overlap at the item's new position decides. No anchor or
                    // emptiness check is made on this path.
                    if (TryFindForItem(item, out var state))
                    {
                        TrackItem(state!, item);
                        MarkStoredInContainer(item, state);
                        ParentToSlot(state, item);
                    }
                    break;
                }
            // Repeats the pickup cleanup; RemoveItem does nothing if the link is already gone.
            case ePickupItemStatus.PickedUp:
                ClearStoredInContainer(item);
                RemoveItem(item);
                break;
        }
    }

    internal static void OnItemDestroyed(LG_PickupItem_Sync? item)
    {
        // Only the slot link is dropped; the item's ItemInLevel container field is left as it is.
        RemoveItem(item);
    }

    // --- item bookkeeping -------------------------------------------------

    private static void TrackItem(ContainerSlotState state, LG_PickupItem_Sync? item)
    {
        if (state == null || item == null)
        {
            return;
        }

        // An item belongs to at most one slot. For example, an item moved from slot A to slot B is
        // removed from A's set, and StatesByItem then points at B.
        if (StatesByItem.TryGetValue(item.Pointer, out var previous) && previous != state)
        {
            previous.Remove(item);
        }
        state.Track(item);
        StatesByItem[item.Pointer] = state;
    }

    private static void RemoveItem(LG_PickupItem_Sync? item)
    {
        if (item == null)
        {
            return;
        }
        // Untracked items are ignored, so a second call for the same item has no effect.
        if (!StatesByItem.TryGetValue(item.Pointer, out var state))
        {
            return;
        }
        StatesByItem.Remove(item.Pointer);
        state.Remove(item);
    }

    private static void MarkStoredInContainer(LG_PickupItem_Sync? item, ContainerSlotState? state)
    {
        var itemInLevel = GetItemInLevel(item);
        // A slot may have no storage; in that case the item's container field is left unchanged.
        if (itemInLevel != null && state != null && state.Storage != null)
        {
            itemInLevel.container = state.Storage;
        }
    }

    private static void ClearStoredInContainer(LG_PickupItem_Sync? item)
    {
        var itemInLevel = GetItemInLevel(item);
        if (itemInLevel != null)
        {
            itemInLevel.container = null;
        }
    }

    /// <summary>
    /// Moves the item under its slot marker, keeping its world position.
    /// </summary>
    private static void ParentToSlot(ContainerSlotState? state, LG_PickupItem_Sync? item)
    {
        if (state == null || item == null || state.Marker == null)
        {
            return;
        }
        var itemTransform = item.transform;
        // Reparents only when the parent differs. Passing true keeps the item at the same world
        // position while its local transform becomes relative to the marker.
        if (itemTransform.parent != state.Marker.transform)
        {
            itemTransform.SetParent(state.Marker.transform, true);
        }
    }

    private static ItemInLevel? GetItemInLevel(LG_PickupItem_Sync? item)
    {
        if (item == null || item.item == null)
        {
            return null;
        }
        // TryCast yields null when the item is not an ItemInLevel, which both callers treat as
        // nothing to update.
        return item.item.TryCast<ItemInLevel>();
    }

    // --- geometry ---------------------------------------------------------
    //
    // Local slot positions and scales for lockers and boxes.

    private readonly struct SlotGeometry
    {
        internal readonly Vector3 LocalPosition;
        internal readonly Vector3 LocalScale;

        internal SlotGeometry(Vector3 localPosition, Vector3 localScale)
        {
            LocalPosition = localPosition;
            LocalScale = localScale;
        }
    }

    private static readonly SlotGeometry[] LockerSlots =
    {
        new(new Vector3(-0.724f, -0.252f, 1.754f), new Vector3(0.42f, 0.433f, 0.3f)),
        new(new Vector3(-0.672f, -0.252f, 1.454f), new Vector3(0.5f, 0.433f, 0.25f)),
        new(new Vector3(-0.672f, -0.252f, 1.154f), new Vector3(0.5f, 0.433f, 0.25f)),
        new(new Vector3(-0.672f, -0.252f, 0.854f), new Vector3(0.5f, 0.433f, 0.25f)),
        new(new Vector3(-0.672f, -0.252f, 0.354f), new Vector3(0.5f, 0.433f, 0.67f)),
        new(new Vector3(-0.276f, -0.252f, 1.754f), new Vector3(0.42f, 0.433f, 0.3f)),
    };

    private static readonly SlotGeometry[] BoxSlots =
    {
        new(new Vector3(0.009f, 0.0f, 0.163f), new Vector3(0.33f, 0.54f, 0.323f)),
        new(new Vector3(-0.343f, 0.0f, 0.163f), new Vector3(0.34f, 0.54f, 0.323f)),
        new(new Vector3(0.358f, 0.0f, 0.163f), new Vector3(0.33f, 0.54f, 0.323f)),
    };
}
