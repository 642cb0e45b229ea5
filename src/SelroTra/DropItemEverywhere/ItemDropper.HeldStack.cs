using LevelGeneration;
using Player;

namespace SelroTra.DropItemEverywhere;

// The carried item's inventory slot and the carried amount of that slot, which lives in the local
// backpack's ammo storage rather than on the item itself.
internal static partial class ItemDropper
{
    // The slot comes from the item's data block. Only slots that DropPolicy supports are reported.
    internal static bool TryGetInventorySlot(Item item, out InventorySlot slot)
    {
        slot = InventorySlot.None;
        if (item == null || item.ItemDataBlock == null)
        {
            return false;
        }

        slot = item.ItemDataBlock.inventorySlot;
        return DropPolicy.IsSupportedSlot((int)slot);
    }

    internal static bool TryReadHeldAmmo(iPickupItemSync sync, InventorySlot slot, out float amount, out string failure)
    {
        amount = 0f;
        if (!TryGetSlotAmmo(sync, slot, out var ammo, out failure))
        {
            return false;
        }

        amount = ammo.AmmoInPack;
        return true;
    }

    internal static bool TryWriteHeldAmmo(iPickupItemSync sync, InventorySlot slot, float amount, out string failure)
    {
        if (!TryGetSlotAmmo(sync, slot, out var ammo, out failure))
        {
            return false;
        }

        ammo.AmmoInPack = amount;
        return true;
    }

    // Reads the amount back after a write; within the tolerance it counts as the expected one.
    internal static bool TryVerifyHeldAmmo(iPickupItemSync sync, InventorySlot slot, float expected, float tolerance,
        out float readBack, out string failure)
    {
        if (!TryReadHeldAmmo(sync, slot, out readBack, out failure))
        {
            return false;
        }

        if (System.Math.Abs(readBack - expected) > tolerance)
        {
            failure = $"the carried amount reads {readBack:F1}, expected {expected:F1}";
            return false;
        }

        return true;
    }

    private static bool TryGetSlotAmmo(iPickupItemSync sync, InventorySlot slot, out InventorySlotAmmo ammo, out string failure)
    {
        ammo = null;
        failure = null;
        if (sync == null)
        {
            failure = "no synchronized pickup component for the carried item";
            return false;
        }

        PlayerBackpack backpack = PlayerBackpackManager.LocalBackpack;
        ammo = backpack?.AmmoStorage?.GetInventorySlotAmmo(slot);
        if (ammo == null)
        {
            failure = "the local backpack has no ammo storage for " + slot;
            return false;
        }

        return true;
    }
}
