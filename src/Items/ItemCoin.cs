/*
 * Coin item whose look and tooltip come from a coin design and a coin shape, each looked up by an
 * id stored on the stack. Stacks merge only when both ids match. The name and tooltip fall back to
 * defaults or show a loading text while that data is missing. GenMesh builds a shiny shape mesh
 * with the design mesh laid on top. Meshes sit in the shared mesh cache under the GetMeshCacheKey
 * key plus the atlas type name, and that key changes once both shape and design resolve, so a
 * placeholder mesh is replaced.
 */
using System;
using System.Text;
using Coinage.Classes;
using Coinage.Database.Entities;
using Coinage.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Coinage.Items;

internal sealed class ItemCoin : ItemShapableMetalDisc
{
    public const string Identifier = "coin";

    public ItemCoin()
        : base("coin") { }

    public override void TryMergeStacks(ItemStackMergeOperation op)
    {
        ItemStack? src = op.SourceSlot.Itemstack;
        ItemStack? dest = op.SinkSlot.Itemstack;

        // Every check below returns without merging and leaves the operation untouched. Only
        // stacks with equal design ids and equal shape ids reach the base merge, and two stacks
        // with no ids at all compare as equal.
        if (op.SourceSlot.Empty || op.SinkSlot.Empty)
        {
            return;
        }

        if (src?.Item?.GetType() != dest?.Item?.GetType())
        {
            return;
        }

        long? srcDesignId = src.GetCoinDesignId();
        long? destDesignId = dest.GetCoinDesignId();

        if (srcDesignId != destDesignId)
        {
            return;
        }

        long? srcShapeId = src.GetCoinShapeId();
        long? destShapeId = dest.GetCoinShapeId();

        if (srcShapeId != destShapeId)
        {
            return;
        }

        base.TryMergeStacks(op);
    }

    public override string GetHeldItemName(ItemStack itemStack)
    {
        long? id = itemStack.GetCoinDesignId();

        // A stack with no design id keeps the item's normal name; a set id whose design is not yet
        // available shows the loading text.
        if (id is null)
        {
            return base.GetHeldItemName(itemStack);
        }

        CoinDesign? design = CollectibleUtils.GetCoinDesign(itemStack);

        return design?.Name ?? LangUtils.Get("loading-design");
    }

    public override void GetHeldItemInfo(
        ItemSlot inSlot,
        StringBuilder dsc,
        IWorldAccessor world,
        bool withDebugInfo
    )
    {
        ItemStack itemStack = inSlot.Itemstack;
        CoinDesign? designData = itemStack.GetCoinDesign();
        CoinShape? shapeData = itemStack.GetCoinShape();

        if (shapeData is not null)
        {
            dsc.AppendLine(LangUtils.Get("shape-name-{0}", shapeData.Name));
        }

        if (designData is not null)
        {
            if (!string.IsNullOrEmpty(designData?.CreatedBy))
            {
                dsc.AppendLine(
                    LangUtils.Colorize(LangUtils.Get("designed-by-{0}", designData.CreatedBy), Constants.LabelColorDesignedBy)
                );
            }
        }

        if (shapeData is not null)
        {
            if (!string.IsNullOrEmpty(shapeData?.CreatedBy))
            {
                // The shaper line is dropped when it names the same creator as the design, so one
                // author is not listed twice.
                if (!shapeData.CreatedBy.Equals(designData?.CreatedBy ?? ""))
                {
                    dsc.AppendLine(
                        LangUtils.Colorize(LangUtils.Get("shaped-by-{0}", shapeData.CreatedBy), Constants.LabelColorShapedBy)
                    );
                }
            }
        }

        dsc.AppendLine(LangUtils.Get("size-{0}", LangUtils.Get("size-" + itemStack.Collectible.LastCodePart())));

        if (designData is not null)
        {
            dsc.AppendLine(
                LangUtils.Colorize(LangUtils.Get("design-id-{0}", designData.Id), Constants.LabelColorID)
            );
        }

        if (shapeData is not null)
        {
            dsc.AppendLine(
                LangUtils.Colorize(LangUtils.Get("shape-id-{0}", shapeData.Id), Constants.LabelColorID)
            );
        }

        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
    }

    internal override GenMeshResult GenMesh(
        ItemSlot slot,
        ITextureAtlasAPI targetAtlas,
        ITexPositionSource? texPositionSourceOverride = null
    )
    {
        ItemStack itemstack = slot.Itemstack;
        CoinDesign? coinDesign = CollectibleUtils.GetCoinDesign(itemstack);
        CoinShape? coinShape = CollectibleUtils.GetCoinShape(itemstack);

        bool cache = true;

        // Without a shape, the mesh is built from a clone of the stack, so the real stack keeps
        // its attributes. The clone gets a shape id picked by size (sm -6, md -5, lg -4, and any
        // other size throws) and design id -1.
        if (coinShape is null)
        {
            itemstack = itemstack.Clone();
            string coinSize = itemstack.Collectible.LastCodePart();
            CollectibleUtils.SetCoinShapeId(
                itemstack,
                coinSize switch
                {
                    "sm" => -6,
                    "md" => -5,
                    "lg" => -4,
                    _ => throw new NotImplementedException(),
                }
            );
            itemstack.Attributes.SetLong(
                CollectibleUtils.CoinDesignAttributeKey,
                -1
            );
            // The fallback mesh is reported with IsCustomMesh false.
            cache = false;
            coinShape = itemstack.GetCoinShape();
        }

        TesselationMetaData tesselationMeta = new()
        {
            TexSource = texPositionSourceOverride ?? _capi.Tesselator.GetTextureSource(this),
        };

        // The factory runs only on a cache miss; the atlas type name in the key keeps meshes built
        // for different atlases apart.
        MeshData meshData = _meshCacheSystem.GetOrCreateMesh(GetMeshCacheKey(slot) + "-" + targetAtlas.GetType().Name,
                key =>
        {
            MeshUtils.TesselateCoinShape(tesselationMeta, coinShape, out MeshData shapeMesh, true, true);
            shapeMesh.MakeMeshShiny(EnumReflectiveMode.Medium);

            if (coinDesign is not null)
            {
                MeshUtils.TesselateCoinDesign(tesselationMeta, coinDesign, out MeshData designMesh);
                designMesh.MakeMeshShiny(EnumReflectiveMode.Strong);

                // Scaling about the origin happens before the translation, so DesignPosition is
                // applied unscaled; Z stays at 1 so the design keeps its depth.
                designMesh.Scale(Vec3f.Zero, coinShape.DesignScale, coinShape.DesignScale, 1f);
                designMesh.Translate(coinShape.DesignPosition.X, coinShape.DesignPosition.Y, 0);

                shapeMesh.AddMeshData(designMesh);
            }

            return shapeMesh;
        });
        
        return new GenMeshResult() { MeshData = meshData, IsCustomMesh = cache };
    }

    public override string GetMeshCacheKey(ItemSlot slot)
    {
        bool shapeAndDesign =
            slot.Itemstack.GetCoinShape() is not null && slot.Itemstack.GetCoinDesign() is not null;

        // For example, a stack with shape id 3 and design id 7 whose records are both loaded
        // yields the code followed by -3-7-1. While either record is missing the last part is 0,
        // which gives a separate cache entry.
        return $"{Code}-{slot.Itemstack.GetCoinShapeId()}-{slot.Itemstack.GetCoinDesignId()}-{(shapeAndDesign ? '1' : '0')}";
    }
}
