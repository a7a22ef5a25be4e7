/*
 * Upper block of a coin press with no behaviour of its own: each interaction goes to the coin
 * press block one block down, using a copy of the selection moved down by one. When the block
 * below is not a coin press, start and step report false and cancel reports true, the same results
 * the press gives when it finds no entity.
 */
using Vintagestory.API.Common;

namespace Coinage.Blocks;

internal class BlockCoinpressTop : Block
{
    /// <summary>
    /// Keeps the face, hit position and selection box index, so the press handles the section the
    /// player aimed at on the top block; only the position changes.
    /// </summary>
    static BlockSelection Below(BlockSelection blockSel) => new()
    {
        Position = blockSel.Position.DownCopy(),
        Face = blockSel.Face,
        HitPosition = blockSel.HitPosition,
        SelectionBoxIndex = blockSel.SelectionBoxIndex
    };

    static Block PressBelow(IWorldAccessor world, BlockSelection blockSel) => world.BlockAccessor.GetBlock(blockSel.Position.DownCopy()) as BlockCoinpress;

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) =>
        PressBelow(world, blockSel)?.OnBlockInteractStart(world, byPlayer, Below(blockSel)) ?? false;

    public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) =>
        PressBelow(world, blockSel)?.OnBlockInteractStep(secondsUsed, world, byPlayer, Below(blockSel)) ?? false;

    public override void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        PressBelow(world, blockSel)?.OnBlockInteractStop(secondsUsed, world, byPlayer, Below(blockSel));
    }

    public override bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason) =>
        PressBelow(world, blockSel)?.OnBlockInteractCancel(secondsUsed, world, byPlayer, Below(blockSel), cancelReason) ?? true;
}
