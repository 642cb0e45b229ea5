/*
 * Decides each frame whether vanilla interaction should be suppressed while the local player holds
 * the store key and aims a usable wielded item at a container slot that can take it. ShouldBlock
 * gathers the key state, the wielded item and its inventory slot, and the aimed slot state, then
 * runs them through DropPolicy. It feeds the result, with the frame count and PlacementController
 * flags, into one shared ContainerStoreIntent. IsLocalInteractionInstance checks that an
 * interaction belongs to the local player. In both methods an exception is logged once, and the
 * method then reports no block.
 */
using System;
using Gear;
using Il2CppInterop.Runtime;
using UnityEngine;
using Player;

namespace SelroTra.DropItemEverywhere;

/// <summary>
/// While the store key is held and a valid container-slot deposit target is aimed,
/// raw vanilla interaction is suppressed.
/// </summary>
internal static class VanillaInteractionGuard
{
    /// <summary>
    /// This single tracker is shared by ShouldBlock, CancelCurrentHold and ResetIntent, so hold
    /// state carries across frames.
    /// </summary>
    private static readonly ContainerStoreIntent StoreIntent = new ContainerStoreIntent();
    /// <summary>
    /// Shared by both catch blocks: after the first logged failure in either one, later failures
    /// are silent.
    /// </summary>
    private static bool _reported;

    /// <summary>True only when <paramref name="interaction"/> belongs to the local player.</summary>
    internal static bool IsLocalInteractionInstance(PlayerInteraction interaction)
    {
        try
        {
            if (interaction == null || !PlacementController.TryGetAgent(out Player.LocalPlayerAgent localPlayer))
            {
                return false;
            }

            Player.LocalPlayerAgent owner = interaction.m_owner;
            bool hasOwner = owner != null;
            bool ownerIsLocal = hasOwner && owner.Pointer == localPlayer.Pointer;
            return DropPolicy.IsLocalInteractionOwner(true, localPlayer.IsLocallyOwned, hasOwner, ownerIsLocal);
        }
        catch (Exception ex)
        {
            if (!_reported)
            {
                _reported = true;
                Plugin.Logger?.LogError("Failed to verify the PlayerInteraction owner; preserving native interactions: " + ex);
            }

            // Returning false leaves native interactions untouched when ownership cannot be
            // checked.
            return false;
        }
    }

    internal static bool ObserveStoreIntent(
        bool keyHeld,
        bool validDepositTarget,
        bool eligibleStoreItem)
    {
        return StoreIntent.Observe(
            Time.frameCount,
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
        bool keyHeld = DropItemKeys.IsHeld(DropItemKeys.Container);
        try
        {
            // Every exit still passes the key state to the tracker; the two flags say how far the
            // checks got.
            if (!PlacementController.TryGetAgent(out LocalPlayerAgent player) ||
                player.Inventory == null)
            {
                return ObserveStoreIntent(keyHeld, false, false);
            }

            ItemEquippable item = player.Inventory.WieldedItem;
            if (!ItemDropper.TryGetInventorySlot(item, out var slot) ||
                !ItemDropper.IsItemUsable(item))
            {
                return ObserveStoreIntent(keyHeld, false, false);
            }

            if (!SlotRegistry.TryGetSlotTarget(player, out var targetState, out _))
            {
                // The item is storable but no slot is aimed, so only the item flag is true.
                return ObserveStoreIntent(keyHeld, false, true);
            }

            bool valid = DropPolicy.CanDeposit(
                (int)slot,
                targetState.TryGetAnchor(slot, out _),
                targetState.IsOpen,
                targetState.IsEmptyFor(null),
                item != null && item.AllowPlayerInteraction,
                ItemDropper.IsPackUseActive(item));
            bool block = DropPolicy.ShouldBlockVanillaInteractions(
                true,
                item != null && item.AllowPlayerInteraction,
                valid);
            return ObserveStoreIntent(keyHeld, block, true);
        }
        catch (Exception ex)
        {
            if (!_reported)
            {
                _reported = true;
                Plugin.Logger?.LogError("Vanilla interaction guard failed: " + ex);
            }

            // On failure the key state is still observed, with both target and item marked
            // invalid.
            return ObserveStoreIntent(keyHeld, false, false);
        }
    }
}
