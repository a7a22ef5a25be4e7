/*
 * Planchet item, a blank metal disc identified by the coin shape id on its stack. On load it lists
 * one creative-inventory stack per built-in shape id. Stacks merge only when shape ids match, and
 * crafting copies the shape id from an input to the output. Its mesh is a shiny shape mesh without
 * a design, cached like the coin's under GetMeshCacheKey plus the atlas type name, with the same
 * size-based fallback shape when the stack's shape cannot be resolved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Coinage.Classes;
using Coinage.Database.Entities;
using Coinage.Util;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Coinage.Items;

internal sealed class ItemPlanchet : ItemShapableMetalDisc
{
    public const string Identifier = "planchet";

    public ItemPlanchet()
        : base("planchet") { }

    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);

        List<JsonItemStack> allStacks = new();

        // Each id becomes a stack whose coinShape attribute is set through JSON; for example, id
        // -4 gives {"coinShape":-4}. Six stacks result in all.
        foreach (long id in new[] { -6L, -5L, -4L, -3L, -2L, -1L })
        {
            JsonItemStack jsonItemStack =
                new()
                {
                    Code = Code,
                    Type = EnumItemClass.Item,
                    Attributes = new JsonObject(JToken.Parse($"{{\"coinShape\":{id}}}")),
                };

            // Each JSON stack is resolved against the world before the list is handed to the
            // creative tabs.
            jsonItemStack.Resolve(api.World, Code + " shape");

            allStacks.Add(jsonItemStack);
        }

        CreativeInventoryStacks = new[]
        {
            new CreativeTabAndStackList { Stacks = allStacks.ToArray(), Tabs = new[] { "general", "coinage" } },
        };
    }

    public override void TryMergeStacks(ItemStackMergeOperation op)
    {
        ItemStack? src = op.SourceSlot.Itemstack;
        ItemStack? dest = op.SinkSlot.Itemstack;

        // Unlike the coin, only the shape id is compared, so planchets with equal shape ids merge.
        if (op.SourceSlot.Empty || op.SinkSlot.Empty)
        {
            return;
        }

        if (src?.Item?.GetType() != dest?.Item?.GetType())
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

    public override void GetHeldItemInfo(
        ItemSlot inSlot,
        StringBuilder dsc,
        IWorldAccessor world,
        bool withDebugInfo
    )
    {
        ItemStack itemStack = inSlot.Itemstack;
        CoinShape? shapeData = itemStack.GetCoinShape();

        if (shapeData is not null)
        {
            // Every tooltip line here depends on the shape, so a stack whose shape is not
            // available gets only the base information.
            dsc.AppendLine(LangUtils.Get("name-{0}", shapeData.Name));

            if (!string.IsNullOrEmpty(shapeData.CreatedBy))
            {
                dsc.AppendLine(
                    LangUtils.Colorize(LangUtils.Get("shaped-by-{0}", shapeData.CreatedBy), Constants.LabelColorShapedBy)
                );
            }
            dsc.AppendLine(LangUtils.Get("size-{0}", LangUtils.Get("size-" + itemStack.Collectible.LastCodePart())));
            dsc.AppendLine(LangUtils.Colorize(LangUtils.Get("shape-id-{0}", shapeData.Id), Constants.LabelColorID));
        }

        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
    }

    public override void OnCreatedByCrafting(
        ItemSlot[] allInputSlots,
        ItemSlot outputSlot,
        IRecipeBase byRecipe
    )
    {
        base.OnCreatedByCrafting(allInputSlots, outputSlot, byRecipe);

        if (outputSlot is DummySlot)
        {
            return;
        }

        // The first non-empty input that carries a shape id supplies it. When none does, the
        // output keeps whatever the base call left.
        ItemSlot? inputWithShape = allInputSlots.FirstOrDefault(slot =>
            !slot.Empty && CollectibleUtils.GetCoinShapeId(slot.Itemstack) is not null
        );

        ItemStack? inputStack = inputWithShape?.Itemstack;

        if (inputStack is null)
        {
            return;
        }

        long? id = CollectibleUtils.GetCoinShapeId(inputStack);
        
        // The filter above picks only stacks with a shape id, so the value is present here.
        CollectibleUtils.SetCoinShapeId(outputSlot.Itemstack, id!.Value);
    }

    internal override GenMeshResult GenMesh(
        ItemSlot slot,
        ITextureAtlasAPI targetAtlas,
        ITexPositionSource? texPositionSourceOverride = null
    )
    {
        ItemStack itemstack = slot.Itemstack;
        CoinShape? shapeData = CollectibleUtils.GetCoinShape(itemstack);

        bool cache = true;

        // This is the same fallback as the coin uses: a clone with a size-based shape id (sm -6,
        // md -5, lg -4, and other sizes throw), reported with IsCustomMesh false.
        if (shapeData is null)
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
            shapeData = itemstack.GetCoinShape();
            cache = false;
        }

        TesselationMetaData tesselationMeta = new()
        {
            TexSource = texPositionSourceOverride ?? _capi.Tesselator.GetTextureSource(this),
        };
        
        MeshData meshData = _meshCacheSystem.GetOrCreateMesh(GetMeshCacheKey(slot) + "-" + targetAtlas.GetType().Name,
                key =>
        {
            MeshUtils.TesselateCoinShape(tesselationMeta, shapeData, out MeshData shapeMesh, false, true);
            shapeMesh.MakeMeshShiny(EnumReflectiveMode.Medium);

            return shapeMesh;
        });
        
        return new GenMeshResult() { MeshData = meshData, IsCustomMesh = cache };
    }

    public override string GetMeshCacheKey(ItemSlot slot)
    {
        bool hasShape = slot.Itemstack.GetCoinShape() is not null;

        // For example, shape id 5 gives the code followed by -5-1 once the shape is loaded, or
        // -5-0 before, so the loaded mesh gets its own cache entry.
        return $"{Code}-{slot.Itemstack.GetCoinShapeId()}-{(hasShape ? '1' : '0')}";
    }
}
