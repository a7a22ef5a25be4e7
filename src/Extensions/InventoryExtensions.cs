/*
 * Helps move items out of a slot. One method picks a target slot for the player, and the other
 * moves items into that slot or, when it can't, drops them into the world. A null target from the
 * first method makes the second one drop the items.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Coinage.Extensions;

internal static class InventoryExtensions
{
    public static ItemSlot GetBestSuitedInventorySlot(this IPlayer player,
        IInventory sourceInventory,
        ItemSlot sourceSlot)
    {
        ItemSlot activeHotbarSlot = player.InventoryManager.ActiveHotbarSlot;
        // An empty active hotbar slot is always preferred.
        if (activeHotbarSlot is { Empty: true })
        {
            return activeHotbarSlot;
        }

        if (player.WorldData.CurrentGameMode == EnumGameMode.Creative)
        {
            // In creative mode, when the hotbar slot is not empty, no slot is picked, so the items
            // are dropped.
            return null;
        }

        return player.InventoryManager.GetBestSuitedSlot(sourceSlot);
    }

    public static int TryPutIntoOrDrop(this ItemSlot slot,
        ItemSlot targetSlot,
        IWorldAccessor world,
        Vec3d pos,
        Vec3d velocity = null, int quantity = 1)
    {
        // A null target or one that cannot hold the item falls through to spawning the items in
        // the world.
        if (targetSlot != null && targetSlot.CanHold(slot))
        {
            return slot.TryPutInto(world, targetSlot, quantity);
        }

        // Spawns the taken stack at pos and marks the source slot dirty so the change is synced.
        // It returns quantity as the number of items moved.
        world.SpawnItemEntity(slot.TakeOut(quantity), pos, velocity);
        slot.MarkDirty();
        return quantity;
    }
}
