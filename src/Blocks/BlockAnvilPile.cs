/*
 * Hands use of an anvil pile block to the anvil pile block entity at that position. Where there is
 * no such entity, both handlers report false and nothing happens.
 */
using Coinage.BlockEntities;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace Coinage.Blocks;

internal class BlockAnvilPile : Block
{
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BEAnvilPile be)
        {
            return false;
        }
        // With a hammer in the active hotbar slot, start succeeds without calling the entity's
        // right-click handler, so the held use goes on to OnBlockInteractStep; otherwise the
        // entity decides.
        return byPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack?.Item is ItemHammer || be.OnPlayerRightClick(byPlayer, blockSel);
    }

    public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) =>
        world.BlockAccessor.GetBlockEntity(blockSel.Position) is BEAnvilPile be && be.OnBlockInteractStep(world, byPlayer);
}
