/*
 * Keeps track of which resource-container storage slot each world pickup sits in. CreateSlots puts
 * one trigger marker per storage slot under a locker or box and records a ContainerSlotState for
 * it. Three dictionaries, keyed by native pointer, hold these states by marker, by container and
 * by item. The pickup hooks (setup, before and after a state change, destruction, recall) find the
 * slot at an item's position with a tiny overlap sphere on the interaction layer. They then track
 * the item in that state, point the item's container field at the slot's storage and parent it
 * under the marker. Aim lookups use a camera raycast against the same markers.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Player;
using LevelGeneration;
using UnityEngine;

namespace SelroTra.DropItemEverywhere;

/// <summary>State registry mapping locker marker children and world pickup transforms to container slot states.</summary>
internal static class SlotRegistry
{
    /// <summary>
    /// Maps each marker to its state and is the main table: RescanAfterRecall walks it, and
    /// Unregister removes from it.
    /// </summary>
    private static readonly Dictionary<IntPtr, ContainerSlotState> StatesByMarker = new();
    /// <summary>
    /// Maps each container to its slot states. This key is what stops CreateSlots from adding
    /// markers twice. Unregister drops the entry once the list empties, after which markers can be
    /// created for that container again.
    /// </summary>
    private static readonly Dictionary<IntPtr, List<ContainerSlotState>> StatesByContainer = new();
    /// <summary>
    /// Maps each item to the state holding it. TrackItem and RemoveItem keep it in step with each
    /// state's own item list.
    /// </summary>
    private static readonly Dictionary<IntPtr, ContainerSlotState> StatesByItem = new();
    /// <summary>
    /// Counts the containers already described in the diagnostic log.
    /// </summary>
    private static int _containersLogged;

    /// <summary>
    /// Mask with only the interaction layer bit set; a layer of 18, for example, gives 1 &lt;&lt;
    /// 18 = 262144. A negative layer yields 0, and every query below treats 0 as "no lookup
    /// possible".
    /// </summary>
    internal static int InteractionLayerMask
    {
        get
        {
            return LayerManager.LAYER_INTERACTION >= 0 ? 1 << LayerManager.LAYER_INTERACTION : 0;
        }
    }

    /// <summary>Slot marker localPositions/scales for the locker and the storage box.</summary>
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

    /// <summary>
    /// Entry i gives the marker box for storage slot i. CreateSlots makes only as many markers as
    /// both this array and the storage slot array have entries.
    /// </summary>
    private static readonly SlotGeometry[] LockerSlots = new[]
    {
        new SlotGeometry(new Vector3(-0.724f, -0.252f, 1.754f), new Vector3(0.42f, 0.433f, 0.3f)),
        new SlotGeometry(new Vector3(-0.672f, -0.252f, 1.454f), new Vector3(0.5f, 0.433f, 0.25f)),
        new SlotGeometry(new Vector3(-0.672f, -0.252f, 1.154f), new Vector3(0.5f, 0.433f, 0.25f)),
        new SlotGeometry(new Vector3(-0.672f, -0.252f, 0.854f), new Vector3(0.5f, 0.433f, 0.25f)),
        new SlotGeometry(new Vector3(-0.672f, -0.252f, 0.354f), new Vector3(0.5f, 0.433f, 0.67f)),
        new SlotGeometry(new Vector3(-0.276f, -0.252f, 1.754f), new Vector3(0.42f, 0.433f, 0.3f)),
    };

    /// <summary>
    /// Box markers, paired by index with the box's storage slots in the same way as the locker
    /// entries.
    /// </summary>
    private static readonly SlotGeometry[] BoxSlots = new[]
    {
        new SlotGeometry(new Vector3(0.009f, 0.0f, 0.163f), new Vector3(0.33f, 0.54f, 0.323f)),
        new SlotGeometry(new Vector3(-0.343f, 0.0f, 0.163f), new Vector3(0.34f, 0.54f, 0.323f)),
        new SlotGeometry(new Vector3(0.358f, 0.0f, 0.163f), new Vector3(0.33f, 0.54f, 0.323f)),
    };

    /// <summary>
    /// Reads only the first state's storage slot, as a sample for the log line; the other slots are
    /// not inspected.
    /// </summary>
    private static string ContainerSlotStateSummary(List<ContainerSlotState> states)
    {
        if (states.Count == 0)
        {
            return "none";
        }

        ContainerSlotState sample = states[0];
        return $"pack={sample.StorageSlot.ResourcePack != null} consumable={sample.StorageSlot.Consumable != null} keycard={sample.StorageSlot.Keycard != null}";
    }

    /// <summary>
    /// Gives each storage slot of the container a marker: a child at the slot's local position and
    /// scale with a trigger box on the interaction layer, which the aim ray and the position probe
    /// resolve to that slot's state. A container that already has markers keeps them.
    /// </summary>
    internal static void CreateSlots(LG_WeakResourceContainer container)
    {
        LG_ResourceContainer_Storage storage = container == null ? null : container.m_storage;
        // A null container leaves storage null and returns here, so container.Pointer is only read
        // on a real container.
        if (storage == null || StatesByContainer.ContainsKey(container.Pointer))
        {
            return;
        }

        SlotGeometry[] geometry = container.m_isLocker ? LockerSlots : BoxSlots;
        StorageSlot[] storageSlots = storage.m_storageSlots;
        var states = new List<ContainerSlotState>();
        // Pairs markers with storage slots up to the shorter array. For example, a locker with 4
        // storage slots gets markers 0 to 3 only.
        for (int index = 0; index < geometry.Length && index < storageSlots.Length; index++)
        {
            var markerObject = new GameObject($"DropItemEverywhere_Slot{index}");
            // The layer and the trigger collider are what let both the raycast and the overlap
            // sphere find this marker, since both queries use the interaction layer mask and
            // include triggers.
            markerObject.layer = LayerManager.LAYER_INTERACTION;
            // Passing false keeps the following localPosition and localScale relative to the
            // container.
            markerObject.transform.SetParent(container.transform, false);
            markerObject.transform.localPosition = geometry[index].LocalPosition;
            markerObject.transform.localScale = geometry[index].LocalScale;
            markerObject.AddComponent<BoxCollider>().isTrigger = true;
            var marker = markerObject.AddComponent<ResourceContainerSlot>();

            var state = new ContainerSlotState(marker, container, storage, storageSlots[index], index);
            StatesByMarker[marker.Pointer] = state;
            states.Add(state);
        }

        StatesByContainer[container.Pointer] = states;
        // Only the first few containers are described, so a large level does not flood the log.
        if (_containersLogged < 3)
        {
            _containersLogged++;
            Plugin.Diag($"created {states.Count} slot markers for a {(container.m_isLocker ? "locker" : "box")}: {ContainerSlotStateSummary(states)}.");
        }
    }

    /// <summary>
    /// Gives false for a null marker, or for one that CreateSlots never registered or that
    /// Unregister has since removed.
    /// </summary>
    internal static bool TryGetState(ResourceContainerSlot marker, out ContainerSlotState state)
    {
        state = null;
        if (marker == null)
        {
            return false;
        }

        return StatesByMarker.TryGetValue(marker.Pointer, out state);
    }

    /// <summary>
    /// Casts one ray from the camera along its view direction against interaction-layer colliders,
    /// including triggers. Reach is the configured value clamped to 0.25–5 m, so a setting of 8
    /// becomes 5. Only the closest hit counts, so any other interactable in front of a marker makes
    /// this return false.
    /// </summary>
    internal static bool TryGetSlotTarget(Player.PlayerAgent player, out ContainerSlotState state, out RaycastHit hit)
    {
        state = null;
        hit = default;
        int layer = InteractionLayerMask;
        if (player == null || player.FPSCamera == null || layer == 0)
        {
            return false;
        }

        float reach = Mathf.Clamp(Plugin.ContainerReachMeters.Value, 0.25f, 5.0f);
        if (!Physics.Raycast(player.FPSCamera.Position, player.FPSCamera.Forward, out hit, reach, layer, QueryTriggerInteraction.Collide) ||
            hit.collider == null)
        {
            return false;
        }

        return TryGetState(hit.collider.GetComponent<ResourceContainerSlot>(), out state);
    }

    internal static bool IsAnySlotTargeted(Player.PlayerAgent player)
    {
        return TryGetSlotTarget(player, out _, out _);
    }

    /// <summary>
    /// Returns the first collider within 0.025 m that carries a registered marker. If markers
    /// overlap, the result follows the order Physics returns them in.
    /// </summary>
    internal static bool TryFindAt(Vector3 position, out ContainerSlotState state)
    {
        state = null;
        int layer = InteractionLayerMask;
        if (layer == 0)
        {
            return false;
        }

        foreach (Collider collider in Physics.OverlapSphere(position, 0.025f, layer, QueryTriggerInteraction.Collide))
        {
            if (collider == null)
            {
                continue;
            }

            if (TryGetState(collider.GetComponent<ResourceContainerSlot>(), out state))
            {
                return true;
            }
        }

        state = null;
        return false;
    }

    /// <summary>
    /// Prefers the slot the item is already tracked in. It probes by position only for untracked
    /// items, so a tracked item keeps its slot even after its transform moves.
    /// </summary>
    internal static bool TryFindForItem(LG_PickupItem_Sync item, out ContainerSlotState state)
    {
        state = null;
        if (item == null)
        {
            return false;
        }

        IntPtr key = item.Pointer;
        if (StatesByItem.TryGetValue(key, out state))
        {
            return true;
        }

        return TryFindAt(item.transform.position, out state);
    }

    /// <summary>
    /// Clears every slot's items and probes all world pickups again, so the
    /// remaining items land in whichever slots they occupy.
    /// </summary>
    internal static void RescanAfterRecall()
    {
        // Only the per-state item lists are emptied; markers and container entries stay, so the
        // same slots get refilled.
        foreach (KeyValuePair<IntPtr, ContainerSlotState> kvp in StatesByMarker)
        {
            kvp.Value.ClearItems();
        }

        StatesByItem.Clear();
        // FindObjectsOfType skips inactive objects, and OnItemSetup re-tracks only placed items.
        foreach (LG_PickupItem_Sync item in UnityEngine.Object.FindObjectsOfType<LG_PickupItem_Sync>())
        {
            OnItemSetup(item);
        }

        Plugin.Diag($"container slot registry rebuilt after recall ({StatesByMarker.Count} slots).");
    }

    /// <summary>
    /// Removes a marker's state from all three tables. The container list loses the state, the
    /// container key goes when the list empties, and every item the state held is removed from the
    /// item table.
    /// </summary>
    internal static void Unregister(ResourceContainerSlot marker)
    {
        if (marker == null)
        {
            return;
        }

        IntPtr key = marker.Pointer;
        if (!StatesByMarker.TryGetValue(key, out ContainerSlotState state))
        {
            return;
        }

        StatesByMarker.Remove(key);
        if (state.Container != null)
        {
            IntPtr containerKey = state.Container.Pointer;
            if (StatesByContainer.TryGetValue(containerKey, out List<ContainerSlotState> list))
            {
                list.Remove(state);
                if (list.Count == 0)
                {
                    StatesByContainer.Remove(containerKey);
                }
            }
        }

        // Items must leave StatesByItem before ClearItems empties the very list this loop reads.
        foreach (LG_PickupItem_Sync item in state.Items)
        {
            if (item != null)
            {
                StatesByItem.Remove(item.Pointer);
            }
        }

        state.ClearItems();
    }

    /// <summary>
    /// Passing true includes inactive children, so every spawned pickup under the storage is
    /// offered to OnItemSetup.
    /// </summary>
    internal static void OnStorageContentSpawned(LG_ResourceContainer_Storage storage)
    {
        if (storage == null)
        {
            return;
        }

        foreach (LG_PickupItem_Sync item in storage.GetComponentsInChildren<LG_PickupItem_Sync>(true))
        {
            OnItemSetup(item);
        }
    }

    /// <summary>
    /// Attaches a placed pickup to the slot at its position, but only if that slot has an anchor
    /// for the item's inventory slot kind. Unlike BeforeItemStateChange, it does not call
    /// IsEmptyFor.
    /// </summary>
    internal static void OnItemSetup(LG_PickupItem_Sync item)
    {
        if (item == null)
        {
            return;
        }

        var state = item.GetCurrentState();
        // Only items lying in the world (PlacedInLevel) are attached; carried ones are skipped.
        if (state.status != ePickupItemStatus.PlacedInLevel)
        {
            return;
        }

        if (!TryFindAt(item.transform.position, out var match))
        {
            return;
        }

        if (!ItemDropper.TryGetInventorySlot(item.item, out var slot))
        {
            return;
        }

        // The anchor value is not used here; only whether one exists decides.
        if (match.TryGetAnchor(slot, out var anchor))
        {
            TrackItem(match, item);
            MarkStoredInContainer(item, match);
            ParentToSlot(match, item);
            return;
        }
    }

    /// <summary>
    /// Runs before the game applies the state. A pickup is detached first. A placement at a
    /// slot is tracked only if that slot is empty for this item; parenting waits for
    /// AfterItemStateChange.
    /// </summary>
    internal static void BeforeItemStateChange(LG_PickupItem_Sync item, pPickupItemState newState)
    {
        if (item == null || newState.updateCustomDataOnly)
        {
            return;
        }

        // The same handling runs again in AfterItemStateChange. The repeat is harmless: RemoveItem
        // returns early for an untracked item, and the container field is just set to null again.
        if (newState.status == ePickupItemStatus.PickedUp)
        {
            ClearStoredInContainer(item);
            RemoveItem(item);
            return;
        }

        if (newState.status == ePickupItemStatus.PlacedInLevel && TryFindAt(newState.placement.position, out var match) &&
            ItemDropper.TryGetInventorySlot(item.item, out var slot) && match.TryGetAnchor(slot, out _) && match.IsEmptyFor(item))
        {
            TrackItem(match, item);
            MarkStoredInContainer(item, match);
        }
    }

    /// <summary>
    /// TryFindForItem returns the slot that BeforeItemStateChange tracked, if any; otherwise it
    /// probes the item's current position. Parenting happens here, after the game has applied the
    /// new state.
    /// </summary>
    internal static void AfterItemStateChange(LG_PickupItem_Sync item, pPickupItemState newState)
    {
        if (item == null || newState.updateCustomDataOnly)
        {
            return;
        }

        switch (newState.status)
        {
            case ePickupItemStatus.PlacedInLevel when TryFindForItem(item, out var state):
                TrackItem(state, item);
                MarkStoredInContainer(item, state);
                ParentToSlot(state, item);
                break;
            case ePickupItemStatus.PickedUp:
                ClearStoredInContainer(item);
                RemoveItem(item);
                break;
        }
    }

    internal static void OnItemDestroyed(LG_PickupItem_Sync item)
    {
        RemoveItem(item);
    }

    /// <summary>
    /// Moves an item out of any other state before tracking it, so each item is listed in at most
    /// one state.
    /// </summary>
    private static void TrackItem(ContainerSlotState state, LG_PickupItem_Sync item)
    {
        if (state == null || item == null)
        {
            return;
        }

        IntPtr key = item.Pointer;
        if (StatesByItem.TryGetValue(key, out ContainerSlotState previous) && previous != state)
        {
            previous.Remove(item);
        }

        state.Track(item);
        StatesByItem[key] = state;
    }

    /// <summary>
    /// Does nothing for untracked items, so both state-change hooks and OnItemDestroyed can call it
    /// freely.
    /// </summary>
    private static void RemoveItem(LG_PickupItem_Sync item)
    {
        if (item == null)
        {
            return;
        }

        IntPtr key = item.Pointer;
        if (!StatesByItem.TryGetValue(key, out ContainerSlotState state))
        {
            return;
        }

        StatesByItem.Remove(key);
        state.Remove(item);
    }

    /// <summary>
    /// Skips items that are not ItemInLevel and states without storage.
    /// </summary>
    private static void MarkStoredInContainer(LG_PickupItem_Sync item, ContainerSlotState state)
    {
        var itemInLevel = GetItemInLevel(item);
        if (itemInLevel != null && state != null && state.Storage != null)
        {
            itemInLevel.container = state.Storage;
        }
    }

    private static void ClearStoredInContainer(LG_PickupItem_Sync item)
    {
        var itemInLevel = GetItemInLevel(item);
        if (itemInLevel != null)
        {
            itemInLevel.container = null;
        }
    }

    /// <summary>
    /// Passing true keeps the pickup's world pose while making it a child of the marker, so it then
    /// moves with the container. Nothing happens if it is already parented there.
    /// </summary>
    private static void ParentToSlot(ContainerSlotState state, LG_PickupItem_Sync item)
    {
        if (state == null || item == null || state.Marker == null)
        {
            return;
        }

        Transform t = item.transform;
        if (t.parent != state.Marker.transform)
        {
            t.SetParent(state.Marker.transform, true);
        }
    }

    /// <summary>
    /// TryCast yields null when the item is not an ItemInLevel, and callers then skip the container
    /// update.
    /// </summary>
    private static ItemInLevel GetItemInLevel(LG_PickupItem_Sync item)
    {
        if (item == null || item.item == null)
        {
            return null;
        }

        return item.item.TryCast<ItemInLevel>();
    }
}
