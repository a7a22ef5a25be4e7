// Stand-in for Vintage Story (the game can't be had here): a small host that loads a mod folder and plays the game's part on a server and a client side.
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Common;
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;

namespace Vintagestory.Host;

public partial class GameHost
{
    readonly string _modFolder;
    readonly List<Action> _packets = [];
    public readonly ICoreServerAPI ServerApi = new();
    public readonly ICoreClientAPI ClientApi = new();
    readonly ILogger _modLogger = new() { Prefix = "[coinage] " };
    public ModInfo ModInfo { get; private set; }
    public IServerPlayer ServerPlayer { get; private set; }
    public IClientPlayer ClientPlayer { get; private set; }
    public event Action<string> Logged;

    public GameHost(string modFolder, string dataPath)
    {
        _modFolder = modFolder;
        GamePaths.DataPath = dataPath;
        foreach (var api in new ICoreAPI[] { ServerApi, ClientApi })
        {
            api.ConfigPath = Path.Combine(dataPath, "ModConfig");
            api.AssetsRoot = Path.Combine(modFolder, "assets");
            api.Logger.EntryAdded += line => Logged?.Invoke(line);
        }
        _modLogger.EntryAdded += line => Logged?.Invoke(line);
        ClientApi.Shader.AssetsRoot = ClientApi.AssetsRoot;
        ServerApi.Logger.Prefix = "[Server] ";
        ClientApi.Logger.Prefix = "[Client] ";
        // Messages between the sides are queued closures run by Tick instead of packets sent over
        // a connection.
        ServerApi.Network.Peer = ClientApi.Network;
        ClientApi.Network.Peer = ServerApi.Network;
        ServerApi.Network.Post = ClientApi.Network.Post = packet => _packets.Add(packet);
        ServerApi.World.BlockAccessor.BlockEntityMarkedDirty += be => _packets.Add(() => SyncBlockEntity(be));
    }

    public void Start()
    {
        ModInfo = JsonConvert.DeserializeObject<ModInfo>(File.ReadAllText(Path.Combine(_modFolder, "modinfo.json")));
        string dllPath = Path.Combine(_modFolder, "Coinage.dll");
        var assembly = LoadAssembly(dllPath);
        var lang = Path.Combine(_modFolder, "assets", ModInfo.ModID, "lang", "en.json");
        if (File.Exists(lang))
        {
            Lang.Load(ModInfo.ModID, JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(lang)));
        }
        Lang.Load("game", new() { ["Empty"] = "Empty", ["material-copper"] = "Copper", ["material-silver"] = "Silver", ["material-gold"] = "Gold", ["material-oak"] = "Oak", ["material-birch"] = "Birch" });
        StartSide(ServerApi, assembly);
        StartSide(ClientApi, assembly);
    }

    static Assembly LoadAssembly(string dllPath)
    {
        try
        {
            return Assembly.Load(Path.GetFileNameWithoutExtension(dllPath));
        }
        catch (FileNotFoundException)
        {
            return Assembly.LoadFrom(dllPath);
        }
    }

    void StartSide(ICoreAPI api, Assembly assembly)
    {
        api.RegisterBlockEntityClass("GroundStorage", typeof(BlockEntityGroundStorage));
        api.RegisterBlockBehaviorClass("Lockable", typeof(BlockBehaviorLockable));
        api.RegisterBlockEntityBehaviorClass("Animatable", typeof(BEBehaviorAnimatable));
        api.RegisterBlockEntityBehaviorClass("MPConsumer", typeof(BEBehaviorMPConsumer));
        api.RegisterBlockEntityBehaviorClass("ShapeMaterialFromAttributes", typeof(BEBehaviorShapeMaterialFromAttributes));
        var mod = new Mod { Info = ModInfo, Logger = _modLogger, SourcePath = _modFolder };
        api.ModLoader.Systems.Add(new CharacterSystem());
        var systems = assembly.GetTypes()
            .Where(t => t.IsSubclassOf(typeof(ModSystem)) && !t.IsAbstract)
            .Select(t => (ModSystem)Activator.CreateInstance(t, true))
            .Where(s => s.ShouldLoad(api.Side))
            .OrderBy(s => s.ExecuteOrder())
            .ToList();
        // StartPre, AssetsLoaded and AssetsFinalize are never called here, unlike the game's mod
        // loader, which runs these stages too.
        foreach (var system in systems)
        {
            system.Mod = mod;
            api.ModLoader.Systems.Add(system);
        }
        foreach (var system in systems)
        {
            system.Start(api);
        }
        LoadCollectibles(api);
        foreach (var system in systems)
        {
            if (api is ICoreServerAPI sapi)
            {
                system.StartServerSide(sapi);
            }
            else
            {
                system.StartClientSide((ICoreClientAPI)api);
            }
        }
    }

    void LoadCollectibles(ICoreAPI api)
    {
        var world = api.World;
        var baseGame = new List<CollectibleObject>();
        // Only these few base-game items and blocks exist here, built with fixed attributes,
        // instead of the full set the game loads from its assets.
        foreach (var (metal, tier) in new[] { ("stone", 1), ("copper", 2), ("iron", 4) })
        {
            var hammer = new ItemHammer();
            AssetLoader.Fill(hammer, JObject.FromObject(new { tooltier = tier, durability = 100 }), "game", "hammer-" + metal, []);
            baseGame.Add(hammer);
        }
        foreach (var metal in new[] { "copper", "silver", "gold" })
        {
            var plate = new Item();
            AssetLoader.Fill(plate, new JObject(), "game", "metalplate-" + metal, []);
            baseGame.Add(plate);
        }
        var backpack = new Item();
        AssetLoader.Fill(backpack, JObject.Parse("{\"maxstacksize\": 1, \"attributes\": {\"backpack\": {\"quantitySlots\": 4}}}"), "game", "backpack", []);
        baseGame.Add(backpack);
        var groundStorage = new Block();
        AssetLoader.Fill(groundStorage, JObject.Parse("{\"entityClass\": \"GroundStorage\"}"), "game", "groundstorage", []);
        baseGame.Add(groundStorage);

        string assets = Path.Combine(_modFolder, "assets", ModInfo.ModID);
        var all = baseGame
            .Concat(AssetLoader.Load(api, Path.Combine(assets, "itemtypes"), ModInfo.ModID, false))
            .Concat(AssetLoader.Load(api, Path.Combine(assets, "blocktypes"), ModInfo.ModID, true))
            .ToList();
        // Items and blocks share one run of ids here, starting at 1; the game numbers items and
        // blocks separately.
        for (int i = 0; i < all.Count; i++)
        {
            all[i].Id = i + 1;
        }
        world.Items.AddRange(all.OfType<Item>());
        world.Blocks.AddRange(all.OfType<Block>());
        foreach (var collectible in all)
        {
            collectible.OnLoaded(api);
        }
    }

    public void Stop()
    {
        foreach (var api in new ICoreAPI[] { ServerApi, ClientApi })
        {
            foreach (var system in api.ModLoader.Systems)
            {
                system.Dispose();
            }
        }
    }

    public IServerPlayer JoinPlayer(string name, params string[] privileges)
    {
        ServerPlayer = new IServerPlayer { PlayerName = name, PlayerUID = name, Privileges = [.. privileges] };
        ClientPlayer = new IClientPlayer { PlayerName = name, PlayerUID = name, Privileges = [.. privileges] };
        ClientApi.ServerPlayer = ServerPlayer;
        SetupPlayer(ServerApi, ServerPlayer);
        SetupPlayer(ClientApi, ClientPlayer);
        ClientApi.World.Player = ClientPlayer;
        DeclarePlayerAnimations();
        ServerPlayer.InventoryManager.Hotbar.SlotModified += slot => SyncSlot(ServerPlayer.InventoryManager.Hotbar, ClientPlayer.InventoryManager.Hotbar, slot);
        ServerPlayer.InventoryManager.Backpack.SlotModified += slot => SyncSlot(ServerPlayer.InventoryManager.Backpack, ClientPlayer.InventoryManager.Backpack, slot);
        foreach (var player in new IPlayer[] { ServerPlayer, ClientPlayer })
        {
            player.InventoryManager.OpenInventory(player.InventoryManager.Hotbar);
            player.InventoryManager.OpenInventory(player.InventoryManager.Backpack);
        }
        ServerApi.Event.TriggerPlayerNowPlaying(ServerPlayer);
        Tick();
        return ServerPlayer;
    }

    static void SetupPlayer(ICoreAPI api, IPlayer player)
    {
        player.Entity = new EntityPlayer { Player = player, World = api.World, Api = api };
        player.InventoryManager = new IPlayerInventoryManager
        {
            Player = player,
            Hotbar = new InventoryPlayerHotbar("hotbar-" + player.PlayerUID, api) { Player = player },
            Backpack = new InventoryPlayerBackpacks("backpack-" + player.PlayerUID, api) { Player = player },
        };
        api.World.Players.Add(player);
    }

    void SyncSlot(InventoryBase from, InventoryBase to, int slotId) =>
        _packets.Add(() =>
        {
            to[slotId].Itemstack = Resolve(from[slotId].Itemstack?.Clone(), ClientApi.World);
            to[slotId].MarkDirty();
            to.AfterBlocksLoaded(ClientApi.World);
        });

    static ItemStack Resolve(ItemStack stack, IWorldAccessor world)
    {
        if (stack != null && !stack.ResolveBlockOrItem(world))
        {
            return null;
        }
        foreach (var (key, value) in stack?.Attributes.ToList() ?? [])
        {
            if (value is ITreeAttribute tree)
            {
                ResolveTree(tree, world);
            }
        }
        return stack;
    }

    static void ResolveTree(ITreeAttribute tree, IWorldAccessor world)
    {
        foreach (var (key, value) in tree.ToList())
        {
            if (value is ItemStack stack)
            {
                tree[key] = Resolve(stack, world);
            }
            else if (value is ITreeAttribute sub)
            {
                ResolveTree(sub, world);
            }
        }
    }

    void SyncBlockEntity(BlockEntity serverBe)
    {
        var clientBe = ClientApi.World.BlockAccessor.GetBlockEntity(serverBe.Pos);
        if (clientBe == null || serverBe.Api == null)
        {
            return;
        }
        var tree = new TreeAttribute();
        serverBe.ToTreeAttributes(tree);
        var copy = tree.Clone();
        ResolveTree(copy, ClientApi.World);
        clientBe.FromTreeAttributes(copy, ClientApi.World);
        clientBe.OnTesselation(new ITerrainMeshPool(), ClientApi.Tesselator);
    }

    public void Tick(int milliseconds = 50)
    {
        for (int guard = 0; _packets.Count > 0 && guard < 100; guard++)
        {
            var packets = _packets.ToArray();
            _packets.Clear();
            foreach (var packet in packets)
            {
                packet();
            }
        }
        ServerApi.Event.Advance(milliseconds);
        ClientApi.Event.Advance(milliseconds);
        ServerApi.Event.RunMainThreadTasks();
        ClientApi.Event.RunMainThreadTasks();
        TyronThreadPool.RunQueued();
        ServerApi.Event.RunMainThreadTasks();
        ClientApi.Event.RunMainThreadTasks();
        foreach (var (renderer, stage) in ClientApi.Event.Renderers.ToArray())
        {
            renderer.OnRenderFrame(milliseconds / 1000f, stage);
        }
        foreach (var dialog in ClientApi.Gui.OpenedGuis.ToArray())
        {
            dialog.OnRenderGUI(milliseconds / 1000f);
        }
    }

    public void TickFor(int milliseconds)
    {
        for (int elapsed = 0; elapsed < milliseconds; elapsed += 50)
        {
            Tick();
        }
    }

    public TextCommandResult RunCommand(string line)
    {
        var result = ServerApi.ChatCommands.Execute(line, ServerPlayer);
        Tick();
        return result;
    }

    public void GiveItem(int hotbarSlot, string code, int quantity = 1, Action<ItemStack> setup = null)
    {
        var item = ServerApi.World.GetItem(new AssetLocation(code));
        var stack = item != null ? new ItemStack(item, quantity) : new ItemStack(ServerApi.World.GetBlock(new AssetLocation(code)), quantity);
        setup?.Invoke(stack);
        ServerPlayer.InventoryManager.Hotbar[hotbarSlot].Itemstack = stack;
        ServerPlayer.InventoryManager.Hotbar[hotbarSlot].MarkDirty();
        Tick();
    }

    public void SetActiveSlot(int slotNumber)
    {
        int from = ClientPlayer.InventoryManager.ActiveHotbarSlotNumber;
        ServerPlayer.InventoryManager.ActiveHotbarSlotNumber = slotNumber;
        ClientPlayer.InventoryManager.ActiveHotbarSlotNumber = slotNumber;
        ClientApi.Event.TriggerAfterActiveSlotChanged(new ActiveSlotChangeEventArgs(from, slotNumber));
    }

    public void SetControls(bool sneak = false, bool sprint = false)
    {
        foreach (var player in new IPlayer[] { ServerPlayer, ClientPlayer })
        {
            player.Entity.Controls.Sneak = sneak;
            player.Entity.Controls.Sprint = sprint;
        }
    }

    public EnumHandHandling UseHeldItem()
    {
        var handling = EnumHandHandling.NotHandled;
        foreach (var player in new IPlayer[] { ClientPlayer, ServerPlayer })
        {
            var slot = player.InventoryManager.ActiveHotbarSlot;
            var side = EnumHandHandling.NotHandled;
            slot.Itemstack?.Collectible.OnHeldInteractStart(slot, player.Entity, null, null, true, ref side);
            handling = player == ClientPlayer ? side : handling;
        }
        Tick();
        return handling;
    }

    public Block PlaceBlock(string code, BlockPos pos, ItemStack byItemStack = null)
    {
        Block block = null;
        foreach (var (api, player) in new (ICoreAPI, IPlayer)[] { (ServerApi, ServerPlayer), (ClientApi, ClientPlayer) })
        {
            block = api.World.GetBlock(new AssetLocation(code));
            block.DoPlaceBlock(api.World, player, new BlockSelection { Position = pos.Copy(), Block = block }, byItemStack == null ? null : Resolve(byItemStack.Clone(), api.World));
        }
        Tick();
        return block;
    }

    BlockSelection Selection(BlockPos pos, int selectionBoxIndex) => new() { Position = pos.Copy(), SelectionBoxIndex = selectionBoxIndex };

    public bool InteractBlock(BlockPos pos, int selectionBoxIndex = 0, float holdSeconds = 0)
    {
        var sides = new (IWorldAccessor World, IPlayer Player)[] { (ClientApi.World, ClientPlayer), (ServerApi.World, ServerPlayer) };
        bool started = false;
        foreach (var (world, player) in sides)
        {
            player.CurrentBlockSelection = Selection(pos, selectionBoxIndex);
            bool result = world.BlockAccessor.GetBlock(pos)?.OnBlockInteractStart(world, player, Selection(pos, selectionBoxIndex)) ?? false;
            started = player == ClientPlayer ? result : started;
        }
        Tick();
        if (!started || holdSeconds <= 0)
        {
            return started;
        }
        float secondsUsed = 0;
        bool finished = false;
        // Each step adds a fixed 0.05 seconds rather than the real frame time the game measures.
        while (secondsUsed < holdSeconds && !finished)
        {
            Tick();
            secondsUsed += 0.05f;
            foreach (var (world, player) in sides)
            {
                bool keepGoing = world.BlockAccessor.GetBlock(pos).OnBlockInteractStep(secondsUsed, world, player, Selection(pos, selectionBoxIndex));
                finished |= player == ClientPlayer && !keepGoing;
            }
        }
        foreach (var (world, player) in sides)
        {
            if (finished)
            {
                world.BlockAccessor.GetBlock(pos).OnBlockInteractStop(secondsUsed, world, player, Selection(pos, selectionBoxIndex));
            }
            else
            {
                world.BlockAccessor.GetBlock(pos).OnBlockInteractCancel(secondsUsed, world, player, Selection(pos, selectionBoxIndex), EnumItemUseCancelReason.ReleasedMouse);
            }
        }
        Tick();
        return started;
    }

    public string GetBlockInfo(BlockPos pos, int selectionBoxIndex = 0)
    {
        ClientPlayer.CurrentBlockSelection = Selection(pos, selectionBoxIndex);
        return ClientApi.World.BlockAccessor.GetBlock(pos)?.GetPlacedBlockInfo(ClientApi.World, pos, ClientPlayer);
    }
}
