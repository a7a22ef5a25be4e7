/*
 * Coin bag block. When loaded it reads its slot count and retrieve-only flag from the block's JSON
 * attributes, it passes interaction to its block entity, and on placement it turns the bag's mesh
 * to face the player who placed it.
 */
using Coinage.BlockEntities;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Coinage.Blocks;

internal class BlockCoinbag : Block
{
    public CoinbagProperties Props { get; private set; }

    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);
        Props = Attributes.AsObject<CoinbagProperties>();
    }

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) =>
        world.BlockAccessor.GetBlockEntity(blockSel.Position) is BECoinbag be && be.OnBlockInteractStart(byPlayer, blockSel);

    public override bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
    {
        base.DoPlaceBlock(world, byPlayer, blockSel, byItemStack);
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BECoinbag be && byPlayer != null)
        {
            // The X and Z offsets from the aimed hit point to the player give the direction the
            // mesh is turned toward.
            double dx = byPlayer.Entity.Pos.X - (blockSel.Position.X + blockSel.HitPosition.X);
            double dz = byPlayer.Entity.Pos.Z - (blockSel.Position.Z + blockSel.HitPosition.Z);
            float step = GameMath.PIHALF / 4;
            // Atan2(dx, dz) is rounded to whole steps of PI/8, giving 16 facings; a player
            // straight along +Z gives 0, and one along +X gives PI/2, which is four steps.
            be.SetMeshAngle((int)Math.Round(Math.Atan2(dx, dz) / step) * step);
            be.MarkDirty(true);
        }
        return true;
    }
}

/// <summary>
/// Filled from the block's attributes in OnLoaded, so these field names must match the JSON keys.
/// </summary>
internal class CoinbagProperties
{
    public int QuantitySlots;
    public bool RetrieveOnly;
}
