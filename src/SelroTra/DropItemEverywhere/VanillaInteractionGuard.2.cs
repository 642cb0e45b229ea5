/*
 * Connects the container-key hold between vanilla interaction code and PlacementController through
 * one shared ContainerStoreIntent. IsLocalInteractionInstance decides whether a PlayerInteraction
 * belongs to the local agent. ShouldBlock works through the deposit checks again from the current
 * agent, item and slot. It passes them, with the frame number and the controller's hold state,
 * into the intent tracker and returns its answer. An exception gives false, or an observation with
 * no target.
 */
using System;
using HarmonyLib;
using Player;

namespace SelroTra.DropItemEverywhere;

internal static class VanillaInteractionGuard
{
    /// <summary>
    /// Shared by both methods, so only one guard error is ever logged.
    /// </summary>
    private static bool _reported;
    /// <summary>
    /// Fed from both ShouldBlock and PlacementController.UpdateContainer, each time with the
    /// current frame count.
    /// </summary>
    private static readonly ContainerStoreIntent StoreIntent = new();

    internal static bool IsLocalInteractionInstance(PlayerInteraction interaction)
    {
        try
        {
            if (interaction == null || !PlacementController.TryGetAgent(out var localAgent))
            {
                return false;
            }

            var interactionOwner = interaction.m_owner;
            var ownerPresent = interactionOwner != null;
            // Ownership is compared by native pointer between the interaction's owner and the
            // controller's agent.
            var ownerIsLocalAgent = ownerPresent && interactionOwner!.Pointer == localAgent!.Pointer;
            return DropPolicy.IsLocalInteractionOwner(
                true,
                localAgent!.IsLocallyOwned,
                ownerPresent,
                ownerIsLocalAgent);
        }
        catch (Exception ex)
        {
            if (!_reported)
            {
                _reported = true;
                Plugin.Logger?.LogError("Failed to verify the PlayerInteraction owner; preserving native interactions: " + ex);
            }
            return false;
        }
    }

    internal static bool ObserveStoreIntent(bool keyHeld, bool validDepositTarget, bool eligibleStoreItem)
    {
        return StoreIntent.Observe(
            UnityEngine.Time.frameCount,
            keyHeld,
            validDepositTarget,
            eligibleStoreItem,
            PlacementController.CanAcceptContainerIntent,
            PlacementController.KeepConsumedContainerHoldSuppressed,
            PlacementController.ContainerCooldownActive);
    }

    internal static void CancelCurrentHold()
    {
        StoreIntent.CancelCurrentHold();
    }

    internal static void ResetIntent()
    {
        StoreIntent.Reset();
    }

    internal static bool ShouldBlock()
    {
        var keyHeld = DropItemKeys.IsHeld(DropItemKeys.Container);
        try
        {
            if (!PlacementController.TryGetAgent(out var agent) || agent!.Inventory == null)
            {
                // Without an agent or inventory, the key state is still observed, with no target
                // and no eligible item.
                return ObserveStoreIntent(keyHeld, false, false);
            }

            var item = agent.Inventory.WieldedItem;
            if (!ItemDropper.TryGetInventorySlot(item!, out var inventorySlot) ||
                !ItemDropper.IsItemUsable(item!))
            {
                return ObserveStoreIntent(keyHeld, false, false);
            }

            if (!SlotRegistry.TryGetSlotTarget(agent, out var slot, out _))
            {
                // The item is storable and usable but no slot is in reach: the observation has an
                // eligible item and no target.
                return ObserveStoreIntent(keyHeld, false, true);
            }

            var anchorValid = slot.TryGetAnchor(inventorySlot, out _);
            var validDepositTarget = DropPolicy.CanDeposit(
                (int)inventorySlot,
                anchorValid,
                slot.IsOpen,
                slot.IsEmptyFor(null),
                item != null && item.AllowPlayerInteraction,
                ItemDropper.IsPackUseActive(item!));
            // The tracker receives blockVanilla in the target position, not the raw deposit
            // result.
            var blockVanilla = DropPolicy.ShouldBlockVanillaInteractions(
                true,
                item != null && item.AllowPlayerInteraction,
                validDepositTarget);
            return ObserveStoreIntent(keyHeld, blockVanilla, true);
        }
        catch (Exception ex)
        {
            if (!_reported)
            {
                _reported = true;
                Plugin.Logger?.LogError("Vanilla interaction guard failed: " + ex);
            }
            // Even after an exception the key state is observed, so the tracker still records this
            // frame.
            return ObserveStoreIntent(keyHeld, false, false);
        }
    }
}
