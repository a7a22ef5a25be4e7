/*
 * Defines a block whose selection boxes depend on the type and rotation stored in its block
 * entity. LoadTypes reads per-type boxes and offsets from the block attributes and works out how
 * many slots each type has. Interaction first asks the lockable behavior, then the block entity,
 * and falls back to the base block. Collision is one fixed half-depth box turned to the block
 * entity's angle.
 */
using Coinage.BlockEntities;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Coinage.Blocks;

internal class BlockDisplayStand : BlockShapeMaterialFromAttributes
{
    public const string Identifier = "displaystand";

    public Dictionary<string, int> UsableSlotsByType,
        SelectionBoxOffsetsByType;

    public Dictionary<string, Cuboidf[]> SelectionBoxesByType;

    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);
        LoadTypes();
        // Replaces the creative list with one entry that reuses the first entry's stacks under the
        // "general" and "coinage" tabs; it needs at least one existing entry.
        CreativeInventoryStacks = [
            new CreativeTabAndStackList
            {
                Stacks = CreativeInventoryStacks[0].Stacks,
                Tabs = ["general", "coinage"]
            }
        ];
    }

    public override string MeshKey => "DisplayStandMeshes";

    public override void LoadTypes()
    {
        base.LoadTypes();
        SelectionBoxOffsetsByType = Attributes["selectionBoxOffsets"].AsObject<Dictionary<string, int>>();
        var selectionBoxesFloatArrays = Attributes["selectionBoxes"].AsObject<Dictionary<string, float[][]>>();
        // Each six-float array becomes one box, read as minimum X, Y, Z then maximum X, Y, Z.
        SelectionBoxesByType = selectionBoxesFloatArrays.ToDictionary(
            kvp => kvp.Key,
            kvp => kvp.Value.Select(arr => new Cuboidf(arr[0], arr[1], arr[2], arr[3], arr[4], arr[5])).ToArray()
        );
        // Usable slots are the box count minus the type's offset; for example, 5 boxes with offset
        // 1 give 4 slots. Every type with boxes needs an offset entry, or the lookup throws.
        UsableSlotsByType = SelectionBoxesByType.ToDictionary(
            kvp => kvp.Key, 
            kvp => kvp.Value.Length - SelectionBoxOffsetsByType[kvp.Key]
        );
    }

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        var handling = EnumHandling.PassThrough;
        // If the lock behavior marks the event as prevented, the interaction ends here with false.
        GetBehavior<BlockBehaviorLockable>()
            .OnBlockInteractStart(world, byPlayer, blockSel, ref handling);
        if (handling is EnumHandling.PreventSubsequent or EnumHandling.PreventDefault)
            return false;

        // The stand's own handler gets the first chance; only when it returns false does the base
        // block handle the interaction.
        return world.BlockAccessor.GetBlockEntity(blockSel.Position) is BEDisplayStand be && be.OnInteract(byPlayer, blockSel)
            || base.OnBlockInteractStart(world, byPlayer, blockSel);
    }

    public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
    {
        if (blockAccessor.GetBlockEntity(pos) is BEDisplayStand be)
        {
            var boxes = SelectionBoxesByType[be.Type].ToArray(); // Copy so the values in dictionary don't get rotated many times
            for (var i = 0; i < boxes.Length; i++)
            {
                // Each copied box is turned about the block center by the block entity's mesh
                // angle, converted to degrees.
                boxes[i] = boxes[i].RotatedCopy(0, (be?.MeshAngleRad ?? 0) * GameMath.RAD2DEG, 0, new Vec3d(0.5, 0.5, 0.5));
            }
            return [.. boxes];
        }
        // Without a stand block entity, selection uses the collision box instead.
        return GetCollisionBoxes(blockAccessor, pos);
    }

    public override Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
    {
        var be = blockAccessor.GetBlockEntity(pos) as BEDisplayStand;
        // A full-width, full-height box covering only half the depth (Z from 0 to 0.5), turned by
        // the mesh angle, or by 0 when no stand block entity is found.
        return [ new Cuboidf(0, 0, 0, 1, 1, 0.5f)
            .RotatedCopy(0, (be?.MeshAngleRad ?? 0) * GameMath.RAD2DEG, 0, new Vec3d(0.5, 0.5, 0.5))
        ];
    }

    /// <summary>
    /// Returning true lets the player aim at single selection boxes instead of the whole block.
    /// </summary>
    public override bool DoPartialSelection(IWorldAccessor world, BlockPos pos) => true;
}
