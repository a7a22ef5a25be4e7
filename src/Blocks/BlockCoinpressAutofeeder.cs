/*
 * Autofeeder block that hands interaction to its block entity and, whenever a neighbouring block
 * changes, has the entity look again for an adjacent coin press.
 */
using Coinage.BlockEntities;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Coinage.Blocks;

internal class BlockCoinpressAutofeeder : Block
{
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) =>
        world.BlockAccessor.GetBlockEntity(blockSel.Position) is BECoinpressAutofeeder be && be.OnBlockInteractStart(byPlayer);

    public override void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos)
    {
        world.BlockAccessor.GetBlockEntity<BECoinpressAutofeeder>(pos)?.CheckForAdjacentCoinpress();
    }
}
