// Stand-in for Vintage Story (the game can't be had here): worlds, block access, block entities, players and entities.
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Common;

namespace Vintagestory.API.Common
{
    /// <summary>
    /// Keeps an in-memory world in which blocks and block entities sit in dictionaries keyed by
    /// position. SetBlock creates the registered block entity with its behaviors and notifies the
    /// six neighbours. Players reach items through a hotbar and backpack inventory manager.
    /// </summary>
    public class BlockSelection
    {
        public BlockPos Position;
        public BlockFacing Face = BlockFacing.UP;
        public Vec3d HitPosition = new(0.5, 0.5, 0.5);
        public int SelectionBoxIndex;
        public Block Block;
    }

    public class EntitySelection
    {
        public Entity Entity;
    }

    public class IWorldChunk
    {
        public bool Modified;

        public void MarkModified() => Modified = true;
    }

    public class IBlockAccessor
    {
        readonly IWorldAccessor _world;
        readonly Dictionary<BlockPos, Block> _blocks = [];
        readonly Dictionary<BlockPos, BlockEntity> _blockEntities = [];
        readonly IWorldChunk _chunk = new();
        public event Action<BlockEntity> BlockEntityMarkedDirty;

        public IBlockAccessor(IWorldAccessor world)
        {
            _world = world;
        }

        public Block GetBlock(BlockPos pos) => _blocks.GetValueOrDefault(pos);

        public BlockEntity GetBlockEntity(BlockPos position) => position == null ? null : _blockEntities.GetValueOrDefault(position);

        public T GetBlockEntity<T>(BlockPos position) where T : BlockEntity => GetBlockEntity(position) as T;

        /// <summary>
        /// The game returns the chunk that holds the position, but this stub returns one shared
        /// chunk for every position.
        /// </summary>
        public IWorldChunk GetChunkAtBlockPos(BlockPos pos) => _chunk;

        /// <summary>
        /// Light is fixed at full in every channel here, whereas the game reports the actual light
        /// at the position.
        /// </summary>
        public Vec4f GetLightRGBs(int posX, int posY, int posZ) => new(1, 1, 1, 1);
        public Vec4f GetLightRGBs(BlockPos pos) => GetLightRGBs(pos.X, pos.Y, pos.Z);

        public void MarkBlockEntityDirty(BlockPos pos)
        {
            if (GetBlockEntity(pos) is { } be)
            {
                BlockEntityMarkedDirty?.Invoke(be);
            }
        }

        public void SetBlock(Block block, BlockPos pos, ItemStack byItemStack = null)
        {
            RemoveBlock(pos);
            pos = pos.Copy();
            _blocks[pos] = block;
            if (block.EntityClass != null && _world.Api.BlockEntityClasses.TryGetValue(block.EntityClass, out var type))
            {
                var be = (BlockEntity)Activator.CreateInstance(type);
                be.Pos = pos;
                be.Block = block;
                be.CreateBehaviors(block, _world);
                _blockEntities[pos] = be;
                be.Initialize(_world.Api);
            }
            block.OnBlockPlaced(_world, pos, byItemStack);
            NotifyNeighbours(pos);
        }

        public void RemoveBlock(BlockPos pos)
        {
            if (_blockEntities.Remove(pos, out var be))
            {
                be.OnBlockRemoved();
            }
            if (_blocks.Remove(pos))
            {
                NotifyNeighbours(pos);
            }
        }

        void NotifyNeighbours(BlockPos pos)
        {
            foreach (var facing in BlockFacing.ALLFACES)
            {
                var neighbour = pos.Copy().Offset(facing);
                GetBlock(neighbour)?.OnNeighbourBlockChange(_world, neighbour, pos);
            }
        }
    }

    public class IWorldAccessor
    {
        public ICoreAPI Api;
        public List<Item> Items = [];
        public List<Block> Blocks = [];
        public Random Rand = new();
        public ILogger Logger => Api.Logger;
        public IBlockAccessor BlockAccessor { get; }
        public readonly List<IPlayer> Players = [];
        public readonly Dictionary<long, Entity> LoadedEntities = [];
        public readonly List<string> PlayedSounds = [];
        long _nextEntityId = 1;

        public IWorldAccessor()
        {
            BlockAccessor = new IBlockAccessor(this);
        }

        /// <summary>
        /// Every player in Players is returned, including those whose Online flag is false, whereas
        /// the game lists only online players.
        /// </summary>
        public IPlayer[] AllOnlinePlayers => Players.ToArray();
        public IClientPlayer Player;
        public EnumAppSide Side => Api.Side;

        public Item GetItem(AssetLocation itemCode) => Items.FirstOrDefault(i => i.Code.Equals(itemCode));
        public Block GetBlock(AssetLocation blockCode) => Blocks.FirstOrDefault(b => b.Code.Equals(blockCode));

        /// <summary>
        /// All three overloads only record the sound's location string in PlayedSounds. No sound
        /// plays, and position, range, pitch and volume are ignored.
        /// </summary>
        public void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1) => PlayedSounds.Add(location.ToString());
        public void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1) => PlayedSounds.Add(location.ToString());
        public void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer, float pitch, float range = 32, float volume = 1) => PlayedSounds.Add(location.ToString());

        public Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null)
        {
            var entity = new EntityItem { EntityId = _nextEntityId++, Itemstack = itemstack, Pos = new EntityPos(position.X, position.Y, position.Z), Velocity = velocity ?? new Vec3d() };
            LoadedEntities[entity.EntityId] = entity;
            return entity;
        }

        public Entity SpawnItemEntity(ItemStack itemstack, BlockPos position, Vec3d velocity = null) =>
            SpawnItemEntity(itemstack, position.ToVec3d().Add(0.5, 0.5, 0.5), velocity);
    }

    public class BlockEntityBehavior
    {
        public BlockEntity Blockentity;
        public ICoreAPI Api;
        public JsonObject properties;

        public BlockEntityBehavior(BlockEntity blockentity)
        {
            Blockentity = blockentity;
        }

        public virtual void Initialize(ICoreAPI api, JsonObject properties)
        {
            Api = api;
            this.properties = properties;
        }

        public virtual void OnBlockPlaced(ItemStack byItemStack = null) { }
        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) { }
        public virtual void ToTreeAttributes(ITreeAttribute tree) { }
        public virtual void OnBlockRemoved() { }
        public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator) => false;
    }

    public abstract class BlockEntity
    {
        public ICoreAPI Api;
        public BlockPos Pos;
        public Block Block;
        public List<BlockEntityBehavior> Behaviors = [];
        readonly List<long> _tickListeners = [];

        public T GetBehavior<T>() where T : class => Behaviors.OfType<T>().FirstOrDefault();

        public virtual void CreateBehaviors(Block block, IWorldAccessor worldForResolve)
        {
            Block = block;
            foreach (var (name, properties) in block.BlockEntityBehaviors)
            {
                if (worldForResolve.Api.BlockEntityBehaviorClasses.TryGetValue(name, out var type))
                {
                    var behavior = (BlockEntityBehavior)Activator.CreateInstance(type, this);
                    behavior.properties = new JsonObject(properties);
                    Behaviors.Add(behavior);
                }
            }
        }

        public virtual void Initialize(ICoreAPI api)
        {
            Api = api;
            foreach (var behavior in Behaviors)
            {
                behavior.Initialize(api, behavior.properties);
            }
        }

        public virtual void OnBlockPlaced(ItemStack byItemStack = null)
        {
            foreach (var behavior in Behaviors)
            {
                behavior.OnBlockPlaced(byItemStack);
            }
        }

        /// <summary>
        /// The redrawOnClient and skipPlayer arguments are ignored. Instead of syncing to clients,
        /// this stub only raises the block accessor's BlockEntityMarkedDirty event, and it does
        /// nothing until Initialize has set Api.
        /// </summary>
        public virtual void MarkDirty(bool redrawOnClient = false, IPlayer skipPlayer = null) => Api?.World.BlockAccessor.MarkBlockEntityDirty(Pos);

        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            foreach (var behavior in Behaviors)
            {
                behavior.FromTreeAttributes(tree, worldAccessForResolve);
            }
        }

        public virtual void ToTreeAttributes(ITreeAttribute tree)
        {
            tree.SetInt("posx", Pos.X);
            tree.SetInt("posy", Pos.Y);
            tree.SetInt("posz", Pos.Z);
            foreach (var behavior in Behaviors)
            {
                behavior.ToTreeAttributes(tree);
            }
        }

        public virtual void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] data) { }
        public virtual void OnReceivedServerPacket(int packetid, byte[] data) { }

        public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator) =>
            Behaviors.Any(b => b.OnTesselation(mesher, tessThreadTesselator));

        public virtual void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc) { }

        public virtual void OnBlockRemoved()
        {
            foreach (var behavior in Behaviors)
            {
                behavior.OnBlockRemoved();
            }
            OnBlockUnloaded();
        }

        public virtual void OnBlockUnloaded()
        {
            foreach (var id in _tickListeners)
            {
                Api?.Event.UnregisterGameTickListener(id);
            }
        }

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
        {
            long id = Api.Event.RegisterGameTickListener(onGameTick, millisecondInterval, initialDelayOffsetMs);
            _tickListeners.Add(id);
            return id;
        }

        public void UnregisterGameTickListener(long listenerId)
        {
            Api.Event.UnregisterGameTickListener(listenerId);
            _tickListeners.Remove(listenerId);
        }
    }

    public class IWorldPlayerData
    {
        public EnumGameMode CurrentGameMode = EnumGameMode.Survival;
    }

    public class IPlayer
    {
        public string PlayerName;
        public string PlayerUID;
        public EntityPlayer Entity;
        public IPlayerInventoryManager InventoryManager;
        public IWorldPlayerData WorldData = new();
        public List<string> Privileges = [];
        public BlockSelection CurrentBlockSelection;

        public bool HasPrivilege(string privilegeCode) => Privileges.Contains(privilegeCode);
    }

    public class IPlayerInventoryManager
    {
        public IPlayer Player;
        public InventoryPlayerHotbar Hotbar;
        public InventoryPlayerBackpacks Backpack;
        public List<IInventory> OpenedInventories = [];
        public ItemSlot CurrentHoveredSlot;
        public int ActiveHotbarSlotNumber;

        public ItemSlot ActiveHotbarSlot => Hotbar[ActiveHotbarSlotNumber];
        public ItemSlot OffhandHotbarSlot => Hotbar[10];

        public ItemStack GetHotbarItemstack(int slotId) => Hotbar[slotId]?.Itemstack;

        IEnumerable<ItemSlot> AllSlots => Hotbar.Take(10).Concat(Backpack).Concat(Backpack.bagInv);

        public object OpenInventory(IInventory inventory)
        {
            if (!OpenedInventories.Contains(inventory))
            {
                OpenedInventories.Add(inventory);
            }
            return (inventory as InventoryBase)?.Open(Player);
        }

        public object CloseInventory(IInventory inventory)
        {
            OpenedInventories.Remove(inventory);
            return (inventory as InventoryBase)?.Close(Player);
        }

        public bool Find(Func<ItemSlot, bool> matcher) => AllSlots.Any(matcher);

        public ItemSlot GetBestSuitedSlot(ItemSlot sourceSlot, bool onlyPlayerInventory = true, ItemStackMoveOperation op = null, List<ItemSlot> skipSlots = null) =>
            Hotbar.Take(10).FirstOrDefault(s => !s.Empty && s.Itemstack.Collectible.GetMergableQuantity(s.Itemstack, sourceSlot.Itemstack) > 0)
            ?? AllSlots.FirstOrDefault(s => s.Empty && s.CanHold(sourceSlot));

        public bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false)
        {
            if (itemstack == null || itemstack.StackSize <= 0)
            {
                return false;
            }
            var source = new DummySlot(itemstack.Clone());
            while (!source.Empty && GetBestSuitedSlot(source) is { } sink)
            {
                if (source.TryPutInto(Player.Entity?.World, sink, source.StackSize) == 0)
                {
                    break;
                }
            }
            itemstack.StackSize = source.StackSize;
            return source.Empty;
        }
    }
}

namespace Vintagestory.API.Common.Entities
{
    public class EntityPos
    {
        public double X, Y, Z;

        public EntityPos() { }

        public EntityPos(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public BlockPos AsBlockPos => new((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z));
        public Vec3d XYZ => new(X, Y, Z);
    }

    public class SyncedTreeAttribute : TreeAttribute
    {
    }

    public class Entity
    {
        public long EntityId;
        public IWorldAccessor World;
        public ICoreAPI Api;
        public EntityPos Pos = new();
        public SyncedTreeAttribute WatchedAttributes = new();
        public IAnimationManager AnimManager = new();
    }
}

namespace Vintagestory.API.Common
{
    using Vintagestory.API.Common.Entities;

    public class EntityControls
    {
        public bool Sneak;
        public bool Sprint;
    }

    public class IAnimationManager
    {
        public readonly Dictionary<string, AnimationMetaData> ActiveAnimationsByAnimCode = [];
        public readonly Dictionary<string, AnimationMetaData> AnimationsByMetaCode = [];

        public bool IsAnimationActive(params string[] anims) => anims.Any(ActiveAnimationsByAnimCode.ContainsKey);

        public bool StartAnimation(string configCode) => AnimationsByMetaCode.TryGetValue(configCode, out var animdata) && StartAnimation(animdata);

        public bool StartAnimation(AnimationMetaData animdata)
        {
            ActiveAnimationsByAnimCode[animdata.Code] = animdata;
            return true;
        }

        public void StopAnimation(string code) => ActiveAnimationsByAnimCode.Remove(code);
    }

    public class EntityAgent : Entity
    {
        public EntityControls Controls = new();
        public virtual ItemSlot LeftHandItemSlot => null;
        public virtual ItemSlot RightHandItemSlot => null;
        public ItemSlot ActiveHandItemSlot => RightHandItemSlot;
    }

    public class EntityPlayer : EntityAgent
    {
        public IPlayer Player;
        public Vec3d CameraPos = new();

        public override ItemSlot LeftHandItemSlot => Player.InventoryManager.OffhandHotbarSlot;
        public override ItemSlot RightHandItemSlot => Player.InventoryManager.ActiveHotbarSlot;
    }

    public class EntityItem : Entity
    {
        public ItemStack Itemstack;
        public Vec3d Velocity;
    }
}
