/*
 * Registers the coin-making blocks, items and network messages, then keeps a per-side cache of
 * coin designs and coin shapes keyed by numeric id. On the server, lookups fall through to the
 * on-disk databases, and new designs and shapes are stored and broadcast to every client. On the
 * client, a cache miss records the id as pending and adds it to a batch. A debounced timer sends
 * one request for the whole batch. The reply fills the cache, raises the loaded events and marks
 * matching inventory slots dirty so they redraw. The client also swaps hotbar HUDs for punches and
 * trussells and receives the server config when the player joins.
 */
using Coinage.BlockEntityRenderers;
using Coinage.BlockEntities;
using Coinage.Blocks;
using Coinage.Classes;
using Coinage.Classes.Enums;
using Coinage.Database;
using Coinage.Database.Entities;
using Coinage.Extensions;
using Coinage.Gui;
using Coinage.Items;
using Coinage.Packets;
using Coinage.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace Coinage
{
    class CoinageModSystem : ModSystem
    {
        // Used to allow data validation on every start up of the game.
        void CheckModIntegrity()
        {
            // Compares the author list, mod ID and display name from modinfo against fixed values.
            // Any mismatch throws the same UnauthorizedAccessException, which aborts Start before
            // any classes are registered.
            ModInfo info = Mod.Info;
            string errorMessage = "Invalid modinfo.json";
            if (info.Authors.Count != 1 || !info.Authors[0].Equals("examplemaker"))
            {
                throw new UnauthorizedAccessException(errorMessage);
            }
            if (!info.ModID.Equals("coinage"))
            {
                throw new UnauthorizedAccessException(errorMessage);
            }

            if (!info.Name.Equals("Coinage"))
            {
                throw new UnauthorizedAccessException(errorMessage);
            }

            return;
        }

        /// <summary>
        /// Set only on the server by InitDatabases, so on a client both database properties stay
        /// null.
        /// </summary>
        internal Database.CoinDesignDB CoinDesignDB { get; private set; }

        internal Database.CoinShapeDB CoinShapeDB { get; private set; }

        /// <summary>
        /// Cache shared by GetCoinDesign and the client response handler. On a client it can also
        /// hold BlankCoinDesign under an id the server reported as missing, which stops that id
        /// from being requested again.
        /// </summary>
        readonly Dictionary<long, CoinDesign> _coinDesigns = [];
        readonly Dictionary<long, CoinShape> _coinShapes = [];
        ICoreAPI _api;
        /// <summary>
        /// The four request dictionaries are used as concurrent sets, with an ignored byte value,
        /// and are created only in StartClientSide. The "group" sets hold ids waiting for the next
        /// batched packet. The "pending" sets hold ids already asked for whose answer has not
        /// arrived.
        /// </summary>
        ConcurrentDictionary<long, byte> _coinDesignRequestGroups;
        ConcurrentDictionary<long, byte> _coinShapeRequestGroups;
        ConcurrentDictionary<long, byte> _pendingCoinDesignRequests;
        ConcurrentDictionary<long, byte> _pendingCoinShapeRequests;
        /// <summary>
        /// Handle of the batch callback currently scheduled, or 0 when none is scheduled;
        /// SendBatchCoinTypeRequests uses it to restart the delay.
        /// </summary>
        long _pendingRequestTimer;
        IServerNetworkChannel _serverChannel;
        IClientNetworkChannel _clientChannel;
        Config _config;

        /// <summary>
        /// Set in Start and cleared in Dispose; code that reads it outside that span gets null.
        /// </summary>
        public static CoinageModSystem StaticSelf = null!;

        /// <summary>
        /// Placeholder returned for id -1 and for designs the server could not find. Its voxel map
        /// is a fresh zeroed array of the grid size.
        /// </summary>
        readonly CoinDesign BlankCoinDesign = new()
        {
            Id = -1,
            Name = "Coin Not Found",
            VoxelMap = new ushort[Constants.GridSquaresMax]
        };

        HudElementPunchShape _punchShapeHud;
        HudElementTrussellDesign _trussellDesignHud;

        public delegate void EventAllDataLoaded(NetworkResponseAllData thing);
        public delegate void EventCoinDesignLoaded(CoinDesign design);
        public delegate void EventCoinShapeLoaded(CoinShape shape);

        public event EventCoinDesignLoaded OnCoinDesignLoaded;
        public event EventCoinShapeLoaded OnCoinShapeLoaded;
        public event EventAllDataLoaded OnAllDataLoaded;

        /// <summary>
        /// Both renderers are created only in StartClientSide and stay null on a server.
        /// </summary>
        public BlockEntityRenderers.DisplayShelfCoinRenderer DisplayShelfCoinRenderer { get; private set; } = null!;
        public BlockEntityRenderers.GroundStorageCoinStackRenderer GroundStorageCoinStackRenderer { get; private set; } = null!;
        public Config Config
        {
            get
            {
                // On a client this stays null until the server's config packet arrives after the
                // player joins.
                return _config;
            }
        }

        public override bool ShouldLoad(EnumAppSide forSide)
        {
            return true;
        }

        public override void Start(ICoreAPI api)
        {
            StaticSelf = this;
            // StaticSelf is assigned before the integrity check, so it is already set even when
            // the check throws.
            base.Start(api);
            _api = api;
            CheckModIntegrity();

            // block classes
            api.RegisterBlockClass("pile", typeof(BlockAnvilPile));
            api.RegisterBlockEntityClass("bepile", typeof(BEAnvilPile));
            api.RegisterBlockClass("coinbag", typeof(BlockCoinbag));
            api.RegisterBlockEntityClass("becoinbag", typeof(BECoinbag));
            api.RegisterBlockClass("coinpress", typeof(BlockCoinpress));
            api.RegisterBlockClass("coinpresstop", typeof(BlockCoinpressTop));
            api.RegisterBlockEntityClass("becoinpress", typeof(BECoinpress));
            api.RegisterBlockClass("pressautofeed", typeof(BlockCoinpressAutofeeder));
            api.RegisterBlockEntityClass("bepressautofeed", typeof(BECoinpressAutofeeder));
            api.RegisterBlockClass("displaystand", typeof(BlockDisplayStand));
            api.RegisterBlockEntityClass("bedisplaystand", typeof(BEDisplayStand));

            // item classes
            api.RegisterItemClass("anvildie", typeof(ItemAnvilDie));
            api.RegisterItemClass("trussell", typeof(ItemTrussell));
            api.RegisterItemClass("coin", typeof(ItemCoin));
            api.RegisterItemClass("planchet", typeof(ItemPlanchet));
            api.RegisterItemClass("punch", typeof(ItemPunch));

            // The same channel name and message types are registered on both sides, so client and
            // server agree on the packet set; the side check below then keeps the typed channel
            // for this side.
            var channel = api.Network.RegisterChannel(Constants.ModNetwork)
                .RegisterMessageType<NetworkRequestCoinTypes>()
                .RegisterMessageType<NetworkResponseCoinTypes>()
                .RegisterMessageType<NetworkResponseConfig>()
                .RegisterMessageType<NetworkCreateCoinType>()
                .RegisterMessageType<NetworkRequestAllData>()
                .RegisterMessageType<NetworkOpenDialog>()
                .RegisterMessageType<NetworkResponseAllData>();

            if (api.IsClientSide())
            {
                _clientChannel = channel as IClientNetworkChannel;
            }
            else
            {
                _serverChannel = channel as IServerNetworkChannel;
            }
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            base.StartClientSide(api);
            // These sets exist only on the client, because only the client path of GetCoinDesign
            // and GetCoinShape reaches them.
            _coinDesignRequestGroups = [];
            _coinShapeRequestGroups = [];
            _pendingCoinDesignRequests = [];
            _pendingCoinShapeRequests = [];
            _clientChannel.SetMessageHandler<NetworkResponseCoinTypes>(ClientHandleRecieveCoinType)
                .SetMessageHandler<NetworkResponseConfig>(ClientHandleRecieveConfig)
                .SetMessageHandler<NetworkOpenDialog>(_ => new GuiCoinAdmin(api).TryOpen())
                .SetMessageHandler<NetworkResponseAllData>(ClientHandleRecieveAllData);

            api.Event.AfterActiveSlotChanged += HandleHotbarSlotChanged;
            api.Event.ReloadShader += LoadShaders;
            // Shaders are compiled once now and again whenever the game fires its shader reload
            // event.
            LoadShaders();

            // Adds an "On coin stand" entry to the game's transform editor, editing the
            // onCoinstandTransform attribute.
            Vintagestory.Client.NoObf.GuiDialogTransformEditor.extraTransforms.Add(new Vintagestory.Client.NoObf.TransformConfig()
            {
                AttributeName = "onCoinstandTransform",
                Title = "On coin stand"
            });

            DisplayShelfCoinRenderer = new BlockEntityRenderers.DisplayShelfCoinRenderer(api);
            GroundStorageCoinStackRenderer = new BlockEntityRenderers.GroundStorageCoinStackRenderer(api);
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            base.StartServerSide(api);
            _serverChannel.SetMessageHandler<NetworkRequestCoinTypes>(ServerHandleRequestCoinType)
                .SetMessageHandler<NetworkCreateCoinType>(ServerHandleCreateCoinType)
                .SetMessageHandler<NetworkRequestAllData>(ServerHandleRequestAllData);
            // Databases open before the config loads, so stored designs and shapes are available
            // before any client request can be handled.
            InitDatabases();
            // Falls back to a default Config when none can be loaded, then writes it straight back
            // so the config file exists with every field filled.
            _config = api.LoadModConfig<Config>(Constants.ConfigFileName) ?? new Config();
            api.StoreModConfig(_config, Constants.ConfigFileName);
            api.Event.PlayerNowPlaying += (player) =>
            {
                // Each player gets the server config when they start playing; the client handler
                // just replaces its copy.
                _serverChannel.SendPacket(new NetworkResponseConfig() { Config = _config }, player);
            };
        }

        private bool LoadShaders()
        {
            ICoreClientAPI capi = _api as ICoreClientAPI;
            // Builds a program with empty vertex and fragment shader objects; registering it as a
            // file shader program under the mod domain is what ties it to the "instancedcoin"
            // shader assets before Compile runs.
            var instancedCoinProgram = capi.Shader.NewShaderProgram();
            instancedCoinProgram.AssetDomain = Constants.ModDomain;
            instancedCoinProgram.VertexShader = capi.Shader.NewShader(EnumShaderType.VertexShader);
            instancedCoinProgram.FragmentShader = capi.Shader.NewShader(EnumShaderType.FragmentShader);

            capi.Shader.RegisterFileShaderProgram("instancedcoin", instancedCoinProgram);
            if (!instancedCoinProgram.Compile())
            {
                // A failed compile is logged as fatal and reported through the return value. Start
                // does not stop.
                base.Mod.Logger.Fatal("Failed to compile shader 'instancedcoin'");
                return false;
            }

            return true;
        }

        void HandleHotbarSlotChanged(ActiveSlotChangeEventArgs args)
        {
            ItemStack stack = null;
            try
            {
                // A failure while reading the new hotbar slot is logged and leaves stack null,
                // which then closes both HUDs below.
                stack = (_api as ICoreClientAPI).World.Player.InventoryManager.GetHotbarItemstack(args.ToSlot);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            // Until the server config has arrived, slot changes leave the HUDs as they are.
            if (Config == null)
            {
                return;
            }

            // Any existing punch HUD is closed and disposed before a new one is made, so at most
            // one is open even when switching between two punches.
            if (stack?.Collectible is ItemPunch && stack.GetCoinShapeId() != null)
            {
                _punchShapeHud?.TryClose();
                _punchShapeHud?.Dispose();
                _punchShapeHud = new HudElementPunchShape(_api as ICoreClientAPI);
                _punchShapeHud.TryOpen();
                _punchShapeHud.SetShape(stack.GetCoinShape());

            }
            else if (_punchShapeHud != null)
            {
                _punchShapeHud.TryClose();
                _punchShapeHud.Dispose();
                _punchShapeHud = null;
            }

            // Same replacement rule for trussells: the HUD shows only when the selected trussell
            // already carries a design id.
            if (stack?.Collectible is ItemTrussell && stack.GetCoinDesignId() != null)
            {
                _trussellDesignHud?.TryClose();
                _trussellDesignHud?.Dispose();
                _trussellDesignHud = new HudElementTrussellDesign(_api as ICoreClientAPI);
                _trussellDesignHud.TryOpen();
                _trussellDesignHud.SetDesign(stack.GetCoinDesign(), true);
            }
            else if (_trussellDesignHud != null)
            {
                _trussellDesignHud.TryClose();
                _trussellDesignHud.Dispose();
                _trussellDesignHud = null;
            }
        }

        void InitDatabases()
        {
            // Only the server may touch the on-disk databases; both stores share the directory
            // under the game's data path.
            _api.RequireServer();
            string dataDir = Path.Combine(GamePaths.DataPath, Constants.DataStoragePath);
            CoinDesignDB = new Database.CoinDesignDB(dataDir);
            CoinShapeDB = new Database.CoinShapeDB(dataDir);
            Logger.Notification($"Found {CoinDesignDB.CountCoinDesigns()} coins and {CoinShapeDB.CountCoinShapes()} shapes in the database");
        }

        void ClientHandleRecieveConfig(NetworkResponseConfig response)
        {
            _config = response.Config;
        }

        void ClientHandleRecieveCoinType(NetworkResponseCoinTypes response)
        {
            _api.RequireClient();

            var capi = _api as ICoreClientAPI;

            // Each branch requires the found flag and id arrays to be at least as long as the
            // object array, because all three are read by the same index.
            if ((response.CoinDesigns?.Length ?? 0) > 0)
            {
                var loadedCoinIds = response.CoinDesigns.Where(ct => ct != null).Select(ct => ct.Id);
                Logger.Notification($"Received coin designs {string.Join(", ", loadedCoinIds)} from server");

                List<long> addedIds = [];

                for (int i = 0; i < response.CoinDesigns.Length; i++)
                {
                    if (response.FoundDesigns[i])
                    {
                        var design = response.CoinDesigns[i];

                        // TryAdd keeps whatever is already cached, so a repeated or broadcast
                        // design never overwrites an earlier entry. Only newly cached ids are
                        // logged.
                        if (_coinDesigns.TryAdd(design.Id, design))
                        {
                            addedIds.Add(design.Id);
                        }
                    }
                    else
                    {
                        Logger.Error($"Coin design not found: {response.CoinDesignIds[i]}");

                        // Caching the blank design under the missing id makes later GetCoinDesign
                        // calls return it rather than request the id again.
                        _coinDesigns.TryAdd(response.CoinDesignIds[i], BlankCoinDesign);
                    }

                    // Listeners are notified even for missing designs; they receive
                    // BlankCoinDesign so they never get null.
                    OnCoinDesignLoaded?.Invoke(response.CoinDesigns[i] ?? BlankCoinDesign);
                    // Clearing the pending mark lets a later cache miss for this id send a new
                    // request.
                    _pendingCoinDesignRequests.TryRemove(response.CoinDesignIds[i], out _);
                }

                Logger.Notification($"Adding coin designs {string.Join(", ", addedIds)} to cache");
            }
            if ((response.CoinShapes?.Length ?? 0) > 0)
            {
                var loadedShapeIds = response.CoinShapes.Where(ct => ct != null).Select(ct => ct.Id);
                Logger.Notification($"Received coin shapes {string.Join(", ", loadedShapeIds)} from server");

                List<long> addedIds = [];
                for (int i = 0; i < response.CoinShapes.Length; i++)
                {
                    if (response.FoundShapes[i])
                    {
                        var shape = response.CoinShapes[i];

                        if (_coinShapes.TryAdd(shape.Id, shape))
                        {
                            addedIds.Add(shape.Id);
                        }
                    }
                    else
                    {
                        // Unlike designs, a missing shape is not cached, so the next GetCoinShape
                        // for that id asks the server again.
                        Logger.Error($"Coin shape not found: {response.CoinShapeIds[i]}");
                    }

                    // Listeners get a fixed legacy shape in place of a missing one.
                    OnCoinShapeLoaded?.Invoke(response.CoinShapes[i] ?? LegacyCoinShapes.GetLegacyCoinShape(-5));
                    _pendingCoinShapeRequests.TryRemove(response.CoinShapeIds[i], out _);
                }
                Logger.Notification($"Adding coin shapes {string.Join(", ", addedIds)} to cache");
            }

            // mark all dirty in case we loaded the relevant design
            if ((response.CoinDesignIds != null || response.CoinShapeIds != null) && capi.World.Player != null)
            {
                foreach (IInventory inv in capi.World.Player.InventoryManager.OpenedInventories)
                {
                    // Creative inventories are skipped.
                    if (inv is Vintagestory.Common.InventoryPlayerCreative)
                    {
                        continue;
                    }
                    foreach (var slot in inv)
                    {
                        if (!(slot.Itemstack?.Collectible is ItemShapableMetalDisc
                            || slot.Itemstack?.Collectible is ItemTrussell
                            || slot.Itemstack?.Collectible is ItemPunch))
                        {
                            continue;
                        }
                        // A slot is marked dirty only if its design id or shape id is among the
                        // ids in this response. A missing attribute is compared as 0. For example,
                        // with designs [12] and shapes null, a trussell carrying design 12 is
                        // refreshed and one carrying 5 is not.
                        if ((response.CoinDesignIds == null || !response.CoinDesignIds.Contains(slot.Itemstack.GetCoinDesignId() ?? 0))
                            && (response.CoinShapeIds == null || !response.CoinShapeIds.Contains(slot.Itemstack.GetCoinShapeId() ?? 0)))
                        {

                            continue;
                        }
                        // Marking the slot dirty makes the item redraw now that its design or
                        // shape data is in the cache.
                        slot.MarkDirty();
                    }
                }
            }
        }

        private void ServerHandleRequestCoinType(IServerPlayer fromPlayer, NetworkRequestCoinTypes request)
        {
            _api.RequireServer();

            CoinDesign[] responseDesigns = null;
            CoinShape[] responseShapes = null;
            bool[] designsFound = null;
            bool[] shapesFound = null;

            if ((request.CoinDesignIds?.Length ?? 0) > 0)
            {
                // Each id goes through GetCoinDesign, so a cache miss here reads the database and
                // caches the result. Missing ids yield null entries that stay in place.
                responseDesigns = request.CoinDesignIds.Select(id => GetCoinDesign(id)).ToArray();
                designsFound = responseDesigns.Select(ct => ct != null).ToArray();

                if (responseDesigns.Any(ct => ct == null))
                {
                    // The index-aware Where pairs each requested id with its found flag to list
                    // only the missing ones.
                    Logger.Error($"Could not find some coin designs requested by {fromPlayer.PlayerName}: {string.Join(", ", request.CoinDesignIds.Where((id, index) => !designsFound[index]))}");
                }
                else
                {
                    Logger.Notification($"Sending coin designs {string.Join(", ", request.CoinDesignIds)} to {fromPlayer.PlayerName}");
                }
            }

            if ((request.CoinShapeIds?.Length ?? 0) > 0)
            {
                responseShapes = request.CoinShapeIds.Select(id => GetCoinShape(id)).ToArray();
                shapesFound = responseShapes.Select(ct => ct != null).ToArray();

                if (responseShapes.Any(ct => ct == null))
                {
                    Logger.Error($"Could not find some coin shapes requested by {fromPlayer.PlayerName}: {string.Join(", ", request.CoinShapeIds.Where((id, index) => !shapesFound[index]))}");
                }
                else
                {
                    Logger.Notification($"Sending coin shapes {string.Join(", ", request.CoinShapeIds)} to {fromPlayer.PlayerName}");
                }
            }

            // The requested id arrays are echoed unchanged, keeping ids, found flags and objects
            // aligned by index for the client. Unrequested kinds stay null.
            var response = new NetworkResponseCoinTypes()
            {
                CoinDesigns = responseDesigns,
                CoinDesignIds = request.CoinDesignIds,
                FoundDesigns = designsFound,
                CoinShapes = responseShapes,
                CoinShapeIds = request.CoinShapeIds,
                FoundShapes = shapesFound
            };

            _serverChannel.SendPacket(response, fromPlayer);
        }

        private void ServerHandleCreateCoinType(IServerPlayer fromPlayer, NetworkCreateCoinType request)
        {
            _api.RequireServer();
            // Creation is refused without any reply when the player fails the config-based checks
            // in CanPlayerCreateCoin.
            if (!CanPlayerCreateCoin(fromPlayer))
            {
                return;
            }

            if (request.CoinDesign != null)
            {
                // CreateCoinDesign saves the design and broadcasts it to every client before any
                // trussell is assigned here.
                CoinDesign design = CreateCoinDesign(request.CoinDesign);
                ItemSlot slot = fromPlayer.InventoryManager.ActiveHotbarSlot;
                // The new id goes first to a trussell without a design in the active hotbar slot.
                // Otherwise the predicate below writes it into a matching slot while searching. If
                // none matches, a new trussell item is given to the player.
                if (slot?.Itemstack?.Item is ItemTrussell && slot.Itemstack.GetCoinDesignId() is null)
                {
                    slot.Itemstack.Attributes.SetLong(CollectibleUtils.CoinDesignAttributeKey, design.Id);
                    slot.MarkDirty();
                }
                else if (!fromPlayer.InventoryManager.Find((ItemSlot s) =>
                {
                    bool found = s.Itemstack?.Item is ItemTrussell && s.Itemstack.GetCoinDesignId() is null;
                    if (found)
                    {
                        s.Itemstack.Attributes.SetLong(CollectibleUtils.CoinDesignAttributeKey, design.Id);
                        s.MarkDirty();
                    }
                    return found;
                }))
                {
                    // First takes the first registered item whose code begins with "trussell" and
                    // throws if none exists.
                    ItemStack stack = new ItemStack(_api.World.Items.First(item => item.FirstCodePart() == "trussell"));
                    stack.Attributes.SetLong(CollectibleUtils.CoinDesignAttributeKey, design.Id);
                    fromPlayer.InventoryManager.TryGiveItemstack(stack, true);
                }
            }

            if (request.CoinShape != null)
            {
                // Shapes follow the same order as designs, using punches and
                // CollectibleUtils.SetCoinShapeId in place of the raw attribute write.
                CoinShape shape = CreateCoinShape(request.CoinShape);
                ItemSlot slot = fromPlayer.InventoryManager.ActiveHotbarSlot;
                if (slot?.Itemstack?.Item is ItemPunch && slot.Itemstack.GetCoinShapeId() is null)
                {
                    CollectibleUtils.SetCoinShapeId(slot.Itemstack, shape.Id);
                    slot.MarkDirty();
                }
                else if (!fromPlayer.InventoryManager.Find((ItemSlot s) =>
                {
                    bool found = s.Itemstack?.Item is ItemPunch && s.Itemstack.GetCoinShapeId() is null;
                    if (found)
                    {
                        CollectibleUtils.SetCoinShapeId(s.Itemstack, shape.Id);
                        s.MarkDirty();
                    }
                    return found;
                }))
                {
                    ItemStack stack = new ItemStack(_api.World.Items.First(item => item.FirstCodePart() == "punch"));
                    CollectibleUtils.SetCoinShapeId(stack, shape.Id);
                    fromPlayer.InventoryManager.TryGiveItemstack(stack, true);
                }
            }
        }

        public CoinDesign GetCoinDesign(long id)
        {
            // Id -1 is reserved for the placeholder and never reaches the cache or the database.
            if (id == -1)
            {
                return BlankCoinDesign;
            }

            if (_coinDesigns.TryGetValue(id, out var design))
            {
                return design;
            }

            // On the server a miss reads the database and caches only a non-null result, so
            // unknown ids are looked up again on each call.
            if (_api.IsServerSide())
            {
                design = CoinDesignDB.GetCoinDesign(id);

                if (design == null)
                {
                    return null;
                }

                _coinDesigns.Add(id, design);
                return design;
            }

            // On the client a miss always returns null at once. The id is batched only if it was
            // not already pending. If batching refuses, for example while paused, the pending mark
            // is removed so a later call can try again.
            if (_pendingCoinDesignRequests.TryAdd(id, 1) && !SendBatchCoinTypeRequests(id, "design", _coinDesignRequestGroups))
            {
                _pendingCoinDesignRequests.TryRemove(id, out _);
            }
            return null;
        }

        public CoinShape GetCoinShape(long id)
        {
            // Legacy ids are answered from built-in shapes and never cached or requested.
            if (id.IsLegacyId())
            {
                return id.GetLegacyCoinShape();
            }

            if (_coinShapes.TryGetValue(id, out var shape))
            {
                return shape;
            }

            if (_api.IsServerSide())
            {
                shape = CoinShapeDB.GetCoinShape(id);

                if (shape == null)
                {
                    return null;
                }

                _coinShapes.Add(id, shape);
                return shape;
            }

            if (_pendingCoinShapeRequests.TryAdd(id, 1) && !SendBatchCoinTypeRequests(id, "shape", _coinShapeRequestGroups))
            {
                _pendingCoinShapeRequests.TryRemove(id, out _);
            }
            return null;
        }

        /// <summary>
        /// Returns false only while the game is paused. An id already in the batch set returns true
        /// without rescheduling.
        /// </summary>
        private bool SendBatchCoinTypeRequests(long id, string resourceName, IDictionary<long, byte> dict)
        {
            if ((_api as ICoreClientAPI).IsGamePaused)
            {
                return false;
            }

            if (dict.TryAdd(id, (byte)1))
            {
                var channel = _api.Network.GetChannel(Constants.ModNetwork) as IClientNetworkChannel;
                Logger.Notification($"Adding {resourceName} {id} to server request batch");
                // Scheduling runs on the main thread because the callback handle is replaced
                // there. Each newly batched id cancels the pending callback and starts a new 300
                // ms delay, so requests stream into one packet. For example, design 7 then shape 3
                // within 300 ms are sent together about 300 ms after the second call.
                _api.Event.EnqueueMainThreadTask(() =>
                {
                    if (_pendingRequestTimer != 0)
                    {
                        _api.Event.UnregisterCallback(_pendingRequestTimer);
                    }
                    _pendingRequestTimer = _api.Event.RegisterCallback((dt) =>
                    {
                        // One packet carries every id in both batch sets, whichever call scheduled
                        // the timer.
                        Logger.Notification($"Requesting coins {string.Join(", ", _coinDesignRequestGroups.Keys)} and shapes {string.Join(", ", _coinShapeRequestGroups.Keys)} from server");
                        var request = new NetworkRequestCoinTypes()
                        {
                            CoinDesignIds = _coinDesignRequestGroups.Keys.ToArray(),
                            CoinShapeIds = _coinShapeRequestGroups.Keys.ToArray()
                        };
                        channel.SendPacket(request);
                        // Only the ids actually sent are removed, so ids added by other threads
                        // after the snapshot stay queued.
                        Array.ForEach(request.CoinDesignIds, sentId => _coinDesignRequestGroups.TryRemove(sentId, out _));
                        Array.ForEach(request.CoinShapeIds, sentId => _coinShapeRequestGroups.TryRemove(sentId, out _));
                        _pendingRequestTimer = 0;
                    }, 300);
                }, "batch-coin-request");
            }
            return true;
        }

        public void FetchAllCoinData(EnumRequestThing thingToRequest, Action<NetworkResponseAllData> onResponse)
        {
            _api.RequireClient();
            // The local handler stays subscribed until a response of the requested kind arrives.
            // It then calls onResponse once and unsubscribes itself. Responses of another kind are
            // ignored.
            OnAllDataLoaded += EventHandler;
            _clientChannel.SendPacket(new NetworkRequestAllData()
            {
                Thing = thingToRequest
            });

            void EventHandler(NetworkResponseAllData data)
            {
                if (data.Thing != thingToRequest)
                {
                    return;
                }

                onResponse.Invoke(data);
                OnAllDataLoaded -= EventHandler;
            }
        }

        void ClientHandleRecieveAllData(NetworkResponseAllData res)
        {
            // Simply fans the packet out to whichever FetchAllCoinData handlers are waiting.
            OnAllDataLoaded?.Invoke(res);
        }

        void ServerHandleRequestAllData(IServerPlayer fromPlayer, NetworkRequestAllData req)
        {
            // Listing all ids needs the controlserver privilege. Otherwise the request is only
            // logged and gets no reply.
            if (!fromPlayer.HasPrivilege(Privilege.controlserver))
            {
                Logger.Error($"{fromPlayer.PlayerName} attempted to request all coin data without proper permissions");
                return;
            }

            Logger.Notification($"{fromPlayer.PlayerName} request all coin {req.Thing}s.");

            var response = new NetworkResponseAllData()
            {
                Thing = req.Thing
            };

            // Any value other than Design is answered with shape ids.
            if (req.Thing == EnumRequestThing.Design)
            {
                int count = CoinDesignDB.CountCoinDesigns();
                // Asks for ids starting at 0 with the current count as the amount, so the reply
                // carries only ids, not the designs themselves.
                var ids = CoinDesignDB.GetCoinDesignIds(0, count);
                response.ThingIds = ids.ToArray();
            }
            else
            {
                int count = CoinShapeDB.CountCoinShapes();
                var ids = CoinShapeDB.GetCoinShapeIds(0, count);
                response.ThingIds = ids.ToArray();
            }

            Logger.Notification($"Sent all {response.ThingIds.Length} coin {req.Thing}s to {fromPlayer.PlayerName}.");

            _serverChannel.SendPacket(response, fromPlayer);
        }

        // Database
        public CoinDesign CreateCoinDesign(CoinDesign design)
        {
            // On the server the design is stored and the result is broadcast to every client, so
            // all caches learn the new id. The broadcast leaves the shape fields null.
            if (_api.IsServerSide())
            {
                CoinDesign response = CoinDesignDB.CreateCoinDesign(design);
                _serverChannel.BroadcastPacket(new NetworkResponseCoinTypes()
                {
                    CoinDesigns = [response],
                    CoinDesignIds = [response.Id],
                    FoundDesigns = [true]
                });
                return response;
            }

            // On a client the call only sends a creation request and returns null. The new id
            // arrives later through the broadcast handled by ClientHandleRecieveCoinType.
            _clientChannel.SendPacket(new NetworkCreateCoinType()
            {
                CoinDesign = design
            });

            return null;
        }

        public CoinShape CreateCoinShape(CoinShape shape)
        {
            if (_api.IsServerSide())
            {
                // Mirrors CreateCoinDesign for shapes, leaving the design fields of the broadcast
                // null.
                CoinShape response = CoinShapeDB.CreateCoinShape(shape);
                _serverChannel.BroadcastPacket(new NetworkResponseCoinTypes()
                {
                    CoinShapes = [response],
                    CoinShapeIds = [response.Id],
                    FoundShapes = [true]
                });
                return response;
            }

            _clientChannel.SendPacket(new NetworkCreateCoinType()
            {
                CoinShape = shape
            });

            return null;
        }

        public bool CanPlayerCreateCoin(IPlayer player)
        {
            // Each of the three checks applies only when its config value is non-empty, and all
            // configured checks must pass.
            if (!(string.IsNullOrEmpty(_config.CreateCoinPrivilege) || player.HasPrivilege(_config.CreateCoinPrivilege)))
            {
                return false;
            }
            // A player whose entity has no characterClass attribute reads back the configured
            // class as the default, so that check passes.
            if (!(string.IsNullOrEmpty(_config.CreateCoinCharacterClass) || player.Entity.WatchedAttributes.GetString("characterClass", _config.CreateCoinCharacterClass).Equals(_config.CreateCoinCharacterClass)))
            {
                return false;
            }
            // Trait checks go through the game's CharacterSystem.
            if (!(string.IsNullOrEmpty(_config.CreateCoinTrait) || _api.ModLoader.GetModSystem<CharacterSystem>().HasTrait(player, _config.CreateCoinTrait)))
            {
                return false;
            }
            return true;
        }

        public override void Dispose()
        {
            // The server compacts both databases and saves the config on shutdown, so runtime
            // changes to _config are written out.
            if (_api.IsServerSide())
            {
                CoinDesignDB?.Compact();
                CoinShapeDB?.Compact();
                _api.StoreModConfig(_config, Constants.ConfigFileName);
            }
            if (_api.IsClientSide())
            {
                (_api as ICoreClientAPI).Event.AfterActiveSlotChanged -= HandleHotbarSlotChanged;
                DisplayShelfCoinRenderer.Dispose();
                GroundStorageCoinStackRenderer.Dispose();
            }
            // Cleared after side-specific cleanup so other code stops reaching this disposed
            // instance.
            StaticSelf = null;
            base.Dispose();
        }
    }
}
