using LevelGeneration;
using Player;

namespace SelroTra.DropItemEverywhere;

public static partial class DropItemApi
{
    /// <summary>
    /// The local player, the stack it carries, that stack's inventory slot and its pickup sync.
    /// Only resource packs and consumables are stacks: they are the items that carry an amount.
    /// </summary>
    private static bool TryResolveHeldStack(out LocalPlayerAgent player, out ItemEquippable wielded,
        out InventorySlot slot, out iPickupItemSync sync, out string error)
    {
        wielded = null;
        slot = InventorySlot.None;
        sync = null;
        error = null;
        if (!PlacementController.TryGetAgent(out player) || player.Inventory == null)
        {
            error = "no local player";
            return false;
        }

        wielded = player.Inventory.WieldedItem;
        if (wielded == null)
        {
            error = "nothing is carried";
            return false;
        }

        if (!ItemDropper.TryGetInventorySlot(wielded, out slot) || slot is not (InventorySlot.ResourcePack or InventorySlot.Consumable))
        {
            error = "the carried item is not a resource pack or consumable (item=" + wielded.PublicName + ")";
            return false;
        }

        if (!ItemDropper.TryGetPickupSync(wielded, out sync))
        {
            error = "no synchronized pickup component for the carried item";
            return false;
        }

        return true;
    }
}
