// Stand-in for Vintage Story (the game can't be had here): the base game's block entities, blocks, behaviors and systems the mod builds on.
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public interface IContainedMeshSource
    {
        MeshData GenMesh(ItemSlot slot, ITextureAtlasAPI targetAtlas, BlockPos atBlockPos);
        string GetMeshCacheKey(ItemSlot slot);
    }

    public interface IRotatable
    {
        void OnTransformed(IWorldAccessor worldAccessor, ITreeAttribute tree, int degreeRotation, Dictionary<int, AssetLocation> oldBlockIdMapping, Dictionary<int, AssetLocation> oldItemIdMapping, EnumAxis? flipAxis);
    }

    /// <summary>
    /// The client API, atlas and logging arguments are ignored and only the texture map is kept;
    /// the game's class uses the atlas to look up each texture's position.
    /// </summary>
    public class ContainedTextureSource : ITexPositionSource
    {
        public Dictionary<string, AssetLocation> Textures;

        public ContainedTextureSource(ICoreClientAPI capi, ITextureAtlasAPI targetAtlas, Dictionary<string, AssetLocation> textures, string sourceForErrorLogging)
        {
            Textures = textures;
        }
    }

    public abstract class BlockEntityContainer : BlockEntity
    {
        public abstract InventoryBase Inventory { get; }
        public abstract string InventoryClassName { get; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            Inventory.LateInitialize($"{InventoryClassName}-{Pos.X}/{Pos.Y}/{Pos.Z}", api);
            Inventory.Pos = Pos;
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            Inventory.FromTreeAttributes(tree.GetTreeAttribute("inventory"));
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            var inventory = new TreeAttribute();
            Inventory.ToTreeAttributes(inventory);
            tree["inventory"] = inventory;
        }
    }

    public abstract class BlockEntityOpenableContainer : BlockEntityContainer
    {
        public abstract bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel);
    }

    public class BlockEntityGroundStorage : BlockEntityContainer
    {
        /// <summary>
        /// Holds a single slot here; the game's ground storage holds up to four stacks.
        /// </summary>
        protected InventoryGeneric inventory = new(1, null, null);
        public bool UseRenderer;

        public override InventoryBase Inventory => inventory;
        public override string InventoryClassName => "groundstorage";

        /// <summary>
        /// Builds no mesh and always returns false; the game's ground storage tesselates the stacks
        /// it holds.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator)
        {
            UseRenderer = false;
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Dispose() { }

        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            Dispose();
        }
    }

    public class CharacterSystem : ModSystem
    {
        /// <summary>
        /// Only the comma-separated extraTraits attribute is read; the game also counts the traits
        /// of the player's character class.
        /// </summary>
        public bool HasTrait(IPlayer player, string trait) =>
            player.Entity.WatchedAttributes.GetString("extraTraits", "").Split(',').Contains(trait);

        /// <summary>
        /// Always accepts the recipe; the game refuses recipes that require a trait the player does
        /// not have.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Event_MatchesGridRecipe(IPlayer player, GridRecipe recipe, ItemSlot[] ingredients, int gridWidth) => true;
    }

    public class ItemHammer : Item
    {
    }

    public class BlockBehaviorLockable : BlockBehavior
    {
        public BlockBehaviorLockable(Block block) : base(block) { }

        /// <summary>
        /// Always allows the interaction and leaves handling untouched; the game's lockable
        /// behavior refuses it to players who may not open a locked block.
        /// </summary>
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling) => true;
    }

    public class BEBehaviorAnimatable : BlockEntityBehavior
    {
        public BlockEntityAnimationUtil animUtil;

        public BEBehaviorAnimatable(BlockEntity blockentity) : base(blockentity) { }

        public override void Initialize(ICoreAPI api, JsonObject properties)
        {
            base.Initialize(api, properties);
            animUtil = new BlockEntityAnimationUtil(api, Blockentity);
        }
    }

    public class BEBehaviorShapeMaterialFromAttributes : BlockEntityBehavior
    {
        public string Type;
        public string Material;
        public float MeshAngleY;

        public BEBehaviorShapeMaterialFromAttributes(BlockEntity blockentity) : base(blockentity) { }

        public override void OnBlockPlaced(ItemStack byItemStack = null)
        {
            var block = (BlockShapeMaterialFromAttributes)Blockentity.Block;
            Type = byItemStack?.Attributes.GetString("type") ?? block.Types.Keys.FirstOrDefault();
            Material = byItemStack?.Attributes.GetString("material") ?? block.Materials.FirstOrDefault();
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            Type = tree.GetString("type", Type);
            Material = tree.GetString("material", Material);
            MeshAngleY = tree.GetFloat("meshAngleY", MeshAngleY);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            tree.SetString("type", Type);
            tree.SetString("material", Material);
            tree.SetFloat("meshAngleY", MeshAngleY);
        }
    }

    public class BlockShapeMaterialFromAttributes : Block
    {
        readonly Dictionary<string, MeshData> _meshes = [];
        public Dictionary<string, CompositeShape> Types = [];
        public string[] Materials = [];

        public virtual string MeshKey => Code.ToString();

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            LoadTypes();
            var stacks = new List<JsonItemStack>();
            foreach (var type in Types.Keys)
            {
                foreach (var material in Materials)
                {
                    var stack = new JsonItemStack { Code = Code, Type = EnumItemClass.Block, Attributes = new JsonObject(Newtonsoft.Json.Linq.JObject.FromObject(new { type, material })) };
                    stack.Resolve(api.World, Code.ToString());
                    stacks.Add(stack);
                }
            }
            CreativeInventoryStacks = [new CreativeTabAndStackList { Tabs = ["general"], Stacks = [.. stacks] }];
        }

        public virtual void LoadTypes()
        {
            Types = (Attributes["types"].AsObject<Dictionary<string, Dictionary<string, string>>>() ?? []).ToDictionary(t => t.Key, t => new CompositeShape { Base = t.Value["shape"] });
            Materials = Attributes["materials"].AsObject<string[]>() ?? [];
        }

        public MeshData GetOrCreateMesh(string type, string material)
        {
            string key = $"{MeshKey}-{type}-{material}";
            if (!_meshes.TryGetValue(key, out var mesh) && api is ICoreClientAPI capi && Types.TryGetValue(type, out var shape))
            {
                capi.Tesselator.TesselateShape(this, API.Common.Shape.TryGet(api, new AssetLocation(shape.Base.Domain, "shapes/" + shape.Base.Path + ".json")), out mesh);
                _meshes[key] = mesh;
            }
            return mesh;
        }
    }
}

namespace Vintagestory.GameContent.Mechanics
{
    public class BEBehaviorMPConsumer : BlockEntityBehavior
    {
        public Action OnConnected;
        public Action OnDisconnected;
        public float TrueSpeed;
        public float AngleRad;

        public BEBehaviorMPConsumer(BlockEntity blockentity) : base(blockentity) { }

        /// <summary>
        /// The speed is set directly by the caller here; in the game it comes from the mechanical
        /// power network the block is joined to.
        /// </summary>
        public void JoinNetwork(float speed)
        {
            TrueSpeed = speed;
            OnConnected?.Invoke();
        }

        public void LeaveNetwork()
        {
            TrueSpeed = 0;
            OnDisconnected?.Invoke();
        }
    }
}
