/*
 * Lower, working part of a coin press. Placing it also sets a coin press top block in the space
 * above. Each interaction handler finds the coin press block entity here and passes it the
 * selection box index cast to a press section, so the box the player aimed at picks which part of
 * the press reacts.
 */
using Coinage.BlockEntities;
using Coinage.Classes.Enums;
using Vintagestory.API.Common;

namespace Coinage.Blocks;

internal class BlockCoinpress : Block
{
    public override bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
    {
        base.DoPlaceBlock(world, byPlayer, blockSel, byItemStack);
        // CodeWithPart replaces the first dash-separated part of this block's code, so a code such
        // as coinpress-north becomes coinpresstop-north and the top keeps the same variant.
        world.BlockAccessor.SetBlock(world.GetBlock(CodeWithPart("coinpresstop", 0)), blockSel.Position.UpCopy());
        return true;
    }

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) =>
        world.BlockAccessor.GetBlockEntity(blockSel.Position) is BECoinpress be
            && be.OnBlockInteractStart(byPlayer, (EnumCoinpressSection)blockSel.SelectionBoxIndex, true);

    public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) =>
        world.BlockAccessor.GetBlockEntity(blockSel.Position) is BECoinpress be
            && be.OnBlockInteractStep(secondsUsed, byPlayer, (EnumCoinpressSection)blockSel.SelectionBoxIndex);

    public override void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        (world.BlockAccessor.GetBlockEntity(blockSel.Position) as BECoinpress)?.OnBlockInteractStop(secondsUsed, byPlayer);
    }

    /// <summary>
    /// With no coin press entity, cancel reports true, which lets the game cancel the use.
    /// </summary>
    public override bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason) =>
        (world.BlockAccessor.GetBlockEntity(blockSel.Position) as BECoinpress)?.OnBlockInteractCancel(secondsUsed, byPlayer) ?? true;
}
