// Stand-in for Vintage Story (the game can't be had here): items, blocks, item stacks, recipes; stacks merge, take damage and resolve for real.
using System.Text;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common;

public class VariantDictionary : Dictionary<string, string>
{
    public new string this[string key]
    {
        get => TryGetValue(key, out var value) ? value : null;
        set => base[key] = value;
    }
}

public class CompositeShape
{
    public AssetLocation Base;
    public float rotateX, rotateY, rotateZ;
}

public class CompositeTexture
{
    public AssetLocation Base;
}

public class CreativeTabAndStackList
{
    public string[] Tabs = [];
    public JsonItemStack[] Stacks = [];
}

public delegate bool InteractionMatcherDelegate(WorldInteraction wi, BlockSelection blockSelection, EntitySelection entitySelection);

public class WorldInteraction
{
    public EnumMouseButton MouseButton;
    public string ActionLangCode;
    public string HotKeyCode;
    public ItemStack[] Itemstacks;
    public InteractionMatcherDelegate ShouldApply;
}

public class ItemStackMergeOperation
{
    public IWorldAccessor World;
    public ItemSlot SourceSlot;
    public ItemSlot SinkSlot;
    public int RequestedQuantity;
    public int MovableQuantity;
    public int MovedQuantity;

    public ItemStackMergeOperation(IWorldAccessor world, int requestedQuantity)
    {
        World = world;
        RequestedQuantity = requestedQuantity;
    }
}

public abstract class CollectibleObject
{
    public int Id;
    public AssetLocation Code;
    public string Class;
    public JsonObject Attributes = new(null);
    public Dictionary<string, CompositeTexture> Textures = [];
    public CreativeTabAndStackList[] CreativeInventoryStacks = [];
    public int MaxStackSize = 1;
    public int Durability;
    public int ToolTier;
    public CompositeShape Shape;
    public VariantDictionary Variant = [];
    protected ICoreAPI api;

    public abstract EnumItemClass ItemClass { get; }

    public virtual void OnLoaded(ICoreAPI api)
    {
        this.api = api;
    }

    public string FirstCodePart(int atPosition = 0) => Code.Path.Split('-')[atPosition];
    public string LastCodePart(int posFromRight = 0) => Code.Path.Split('-')[^(posFromRight + 1)];

    public AssetLocation CodeWithPart(string part, int atPosition = 0)
    {
        var parts = Code.Path.Split('-');
        parts[atPosition] = part;
        return new AssetLocation(Code.Domain, string.Join("-", parts));
    }

    public virtual string GetHeldItemName(ItemStack itemStack) =>
        Lang.Get(Code.Domain + ":" + (ItemClass == EnumItemClass.Item ? "item-" : "block-") + Code.Path);

    public virtual void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        if (GetMaxDurability(inSlot.Itemstack) > 0)
        {
            dsc.AppendLine($"Durability: {GetRemainingDurability(inSlot.Itemstack)} / {GetMaxDurability(inSlot.Itemstack)}");
        }
    }

    public virtual WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot) => [];

    public virtual void OnHeldIdle(ItemSlot slot, EntityAgent byEntity) { }

    public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling) { }

    public virtual void OnHeldDropped(IWorldAccessor world, IPlayer byPlayer, ItemSlot slot, int quantity, ref EnumHandling handling) { }

    public virtual void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo) { }

    public virtual int GetMergableQuantity(ItemStack sinkStack, ItemStack sourceStack) =>
        sinkStack.Collectible == sourceStack.Collectible && sinkStack.Attributes.Equals(sourceStack.Attributes, GlobalConstants.IgnoredStackAttributes)
            ? Math.Max(0, MaxStackSize - sinkStack.StackSize)
            : 0;

    public virtual void TryMergeStacks(ItemStackMergeOperation op)
    {
        op.MovableQuantity = GetMergableQuantity(op.SinkSlot.Itemstack, op.SourceSlot.Itemstack);
        if (op.MovableQuantity == 0)
        {
            return;
        }
        op.MovedQuantity = Math.Min(Math.Min(op.MovableQuantity, op.RequestedQuantity), op.SourceSlot.StackSize);
        op.SinkSlot.Itemstack.StackSize += op.MovedQuantity;
        op.SourceSlot.Itemstack.StackSize -= op.MovedQuantity;
        if (op.SourceSlot.Itemstack.StackSize <= 0)
        {
            op.SourceSlot.Itemstack = null;
        }
    }

    public virtual bool MatchesForCrafting(ItemStack inputStack, IRecipeBase recipe, IRecipeIngredient ingredient) => true;

    public virtual void OnCreatedByCrafting(ItemSlot[] allInputslots, ItemSlot outputSlot, IRecipeBase byRecipe) { }

    public virtual int GetMaxDurability(ItemStack itemstack) => Durability;

    public virtual int GetRemainingDurability(ItemStack itemstack) => itemstack.Attributes.GetInt("durability", GetMaxDurability(itemstack));

    public virtual void SetDurability(ItemStack itemstack, int amount) => itemstack.Attributes.SetInt("durability", amount);

    public virtual void DamageItem(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, int amount = 1)
    {
        var stack = itemslot.Itemstack;
        if (stack == null || GetMaxDurability(stack) <= 0)
        {
            return;
        }
        int remaining = GetRemainingDurability(stack) - amount;
        SetDurability(stack, remaining);
        if (remaining <= 0)
        {
            itemslot.Itemstack = null;
        }
        itemslot.MarkDirty();
    }

    /// <summary>
    /// The stored value is returned as set, 20 when absent, with no cooling over time, unlike the
    /// game, where a hot stack cools as world time passes; SetTemperature also ignores
    /// delayCooldown.
    /// </summary>
    public virtual float GetTemperature(IWorldAccessor world, ItemStack itemstack) =>
        itemstack.Attributes.GetTreeAttribute("temperature")?.GetFloat("temperature", 20) ?? 20;

    public virtual void SetTemperature(IWorldAccessor world, ItemStack itemstack, float temperature, bool delayCooldown = true)
    {
        var tree = itemstack.Attributes.GetTreeAttribute("temperature") ?? new TreeAttribute();
        tree.SetFloat("temperature", temperature);
        itemstack.Attributes["temperature"] = tree;
    }
}

public class Item : CollectibleObject
{
    public override EnumItemClass ItemClass => EnumItemClass.Item;
}

public class Block : CollectibleObject
{
    public string EntityClass;
    public List<BlockBehavior> BlockBehaviors = [];
    public List<(string Name, JObject Properties)> BlockEntityBehaviors = [];
    public Cuboidf[] SelectionBoxes = [new Cuboidf(0, 0, 0, 1, 1, 1)];
    public Cuboidf[] CollisionBoxes = [new Cuboidf(0, 0, 0, 1, 1, 1)];

    public override EnumItemClass ItemClass => EnumItemClass.Block;

    public T GetBehavior<T>() where T : BlockBehavior => BlockBehaviors.OfType<T>().FirstOrDefault();

    public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        return false;
    }

    public virtual bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => false;

    public virtual void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) { }

    public virtual bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason) => true;

    public virtual void OnBlockPlaced(IWorldAccessor world, BlockPos blockPos, ItemStack byItemStack = null)
    {
        world.BlockAccessor.GetBlockEntity(blockPos)?.OnBlockPlaced(byItemStack);
    }

    public virtual bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
    {
        world.BlockAccessor.SetBlock(this, blockSel.Position, byItemStack);
        return true;
    }

    public virtual void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos) { }

    public virtual string GetPlacedBlockName(IWorldAccessor world, BlockPos pos) => GetHeldItemName(new ItemStack(this));

    public virtual string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
    {
        var sb = new StringBuilder();
        world.BlockAccessor.GetBlockEntity(pos)?.GetBlockInfo(forPlayer, sb);
        return sb.ToString();
    }

    public virtual Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => SelectionBoxes;

    public virtual Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => CollisionBoxes;

    public virtual bool DoPartialSelection(IWorldAccessor world, BlockPos pos) => false;
}

public class BlockBehavior
{
    public Block block;

    public BlockBehavior(Block block)
    {
        this.block = block;
    }

    public virtual void Initialize(JsonObject properties) { }

    public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling) => false;
}

public class ItemStack
{
    public CollectibleObject Collectible;
    public int StackSize;
    public ITreeAttribute Attributes = new TreeAttribute();

    public ItemStack() { }

    public ItemStack(CollectibleObject collectible, int stacksize = 1)
    {
        Collectible = collectible ?? throw new ArgumentNullException(nameof(collectible));
        StackSize = stacksize;
    }

    public ItemStack(Item item, int stacksize = 1) : this((CollectibleObject)item, stacksize) { }

    public ItemStack(Block block, int stacksize = 1) : this((CollectibleObject)block, stacksize) { }

    public Item Item => Collectible as Item;
    public Block Block => Collectible as Block;
    public EnumItemClass Class => Collectible.ItemClass;
    public int Id => Collectible.Id;
    public JsonObject ItemAttributes => Collectible.Attributes;

    public bool ResolveBlockOrItem(IWorldAccessor resolver)
    {
        Collectible = Class == EnumItemClass.Block ? resolver.GetBlock(Collectible.Code) : resolver.GetItem(Collectible.Code);
        return Collectible != null;
    }

    public ItemStack Clone() => new(Collectible, StackSize) { Attributes = Attributes.Clone() };

    public string GetName() => Collectible.GetHeldItemName(this);

    public bool Equals(IWorldAccessor worldForResolve, ItemStack sourceStack, params string[] ignoreAttributeSubTrees) =>
        sourceStack != null && Collectible == sourceStack.Collectible && Attributes.Equals(sourceStack.Attributes, ignoreAttributeSubTrees);

    public override string ToString() => $"{StackSize}x {Collectible?.Code}";
}

public class JsonItemStack
{
    public EnumItemClass Type;
    public AssetLocation Code;
    public int StackSize = 1;
    public JsonObject Attributes;
    public ItemStack ResolvedItemstack;

    /// <summary>
    /// printWarningOnError and the source name are ignored. An unresolved code just returns false
    /// without logging, unlike the game, which logs a warning.
    /// </summary>
    public bool Resolve(IWorldAccessor resolver, string sourceForErrorLogging, bool printWarningOnError = true)
    {
        CollectibleObject collectible = Type == EnumItemClass.Block ? resolver.GetBlock(Code) : resolver.GetItem(Code);
        if (collectible == null)
        {
            return false;
        }
        ResolvedItemstack = new ItemStack(collectible, StackSize);
        if (Attributes?.Token is JObject attributes)
        {
            foreach (var (key, value) in attributes)
            {
                // Nested objects and arrays are stored as their JSON text in a string attribute
                // here, whereas the game builds tree and array attributes from them.
                ResolvedItemstack.Attributes[key] = value.Type switch
                {
                    JTokenType.Integer => value.Value<long>(),
                    JTokenType.Float => value.Value<float>(),
                    JTokenType.Boolean => value.Value<bool>(),
                    _ => value.ToString(),
                };
            }
        }
        return true;
    }
}

public class IRecipeBase
{
    public AssetLocation Name;
}

public class IRecipeIngredient
{
    public EnumItemClass Type = EnumItemClass.Item;
    public AssetLocation Code;
    public string Name;
    public string[] AllowedVariants;
    public int Quantity = 1;
    public bool IsTool;
    public int ToolDurabilityCost = 1;
    public JsonObject Attributes;
    public ItemStack ResolvedItemstack;
}

public class GridRecipeIngredient : IRecipeIngredient
{
}

public class GridRecipe : IRecipeBase
{
    public string IngredientPattern;
    public Dictionary<string, GridRecipeIngredient> Ingredients = [];
    public int Width = 3;
    public int Height = 3;
    public bool Shapeless;
    public GridRecipeIngredient Output;
    public JsonObject Attributes;
    public string CopyAttributesFrom;
}
