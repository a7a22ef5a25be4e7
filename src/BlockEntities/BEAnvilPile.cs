/*
 * Holds an anvil die and either planchets or a trussell, and turns hammer strikes into minted
 * coins or newly designed trussells. A right-click on the server sends packet 1000 so the client
 * opens the dialog. Inventory packets below 1000 flow back to the server, and packet 1001 closes
 * the inventory on either side. A strike needs a hammer of the required tier, a designed trussell
 * in the left hand and an elapsed cooldown, and only the server changes items. The server marks
 * the block dirty when slot 0 changes, and the client rebuilds the anvil renderer whenever synced
 * attributes arrive.
 */
using Coinage.BlockEntityRenderers;
using Coinage.Classes;
using Coinage.Extensions;
using Coinage.Gui;
using Coinage.Inventory;
using Coinage.Items;
using Coinage.Util;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Coinage.BlockEntities;

internal class BEAnvilPile : BlockEntityOpenableContainer
{
    public const string Identifier = "bepile";

    readonly InventoryAnvilPile _inventory;
    public override InventoryBase Inventory => _inventory;
    public override string InventoryClassName => "InventoryAnvilPile";
    internal ItemSlot AnvilSlot => _inventory.AnvilSlot;
    internal ItemSlot PlanchetSlot => _inventory.PlanchetSlot;

    GuiAnvilPile? _dialog;

    internal bool HasAnvil => AnvilSlot.Itemstack?.Collectible is ItemAnvilDie;
    internal bool HasPlanchet => PlanchetSlot.Itemstack?.Collectible is ItemPlanchet;
    internal bool HasTrussell => PlanchetSlot.Itemstack?.Collectible is ItemTrussell;
    bool CanMakeCoin => HasAnvil && HasPlanchet;
    /// <summary>
    /// A trussell on the anvil can only take a design while it carries none yet; HasTrussell is
    /// checked first, so the stack is non-null here.
    /// </summary>
    bool CanMakeTrussell => HasAnvil && HasTrussell && !PlanchetSlot.Itemstack.GetCoinDesignId().HasValue;

    /// <summary>
    /// Last-known anvil presence, compared in OnSlotModified so the placing sound plays only when
    /// an anvil appears, not on every slot change.
    /// </summary>
    bool HadAnvil;

    AnvilPileRenderer? _anvilRenderer;

    /// <summary>
    /// Per-instance time of the last accepted strike; hits closer together than the configured
    /// cooldown are ignored.
    /// </summary>
    DateTime _lastHit = DateTime.UtcNow;

    public BEAnvilPile()
    {
        // The inventory starts without an id or API; Initialize supplies both through
        // LateInitialize once Pos and Api are known.
        _inventory = new(null, null);
    }

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);

        // The id joins the identifier with the block position, e.g. "bepile-10/64/-3".
        _inventory.LateInitialize($"{Identifier}-{Pos.X}/{Pos.Y}/{Pos.Z}", api);

        // Seeded from the loaded contents so a stored anvil doesn't count as newly added and
        // trigger the placing sound.
        HadAnvil = HasAnvil;

        if (api.IsServerSide())
        {
            _inventory.SlotModified += OnSlotModified;
        }

        if (Api.IsClientSide() && HasAnvil)
        {
            // A block whose last code part is "we" turns the rendered anvil 90 degrees; any other
            // orientation uses 0.
            _anvilRenderer = new AnvilPileRenderer(api as ICoreClientAPI, AnvilSlot, Pos, Block.LastCodePart() == "we" ? 90 : 0);
        }
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        _inventory.FromTreeAttributes(tree.GetTreeAttribute("inventory"));

        // On first load Api is still null, so resolving and rendering wait for Initialize; on
        // later syncs the renderer is disposed and rebuilt to match the current anvil slot.
        if (Api is not null)
        {
            _inventory.AfterBlocksLoaded(Api.World);

            if (Api.IsClientSide())
            {
                _anvilRenderer?.Dispose();

                if (HasAnvil)
                {
                    _anvilRenderer = new AnvilPileRenderer(Api as ICoreClientAPI, AnvilSlot, Pos, Block.LastCodePart() == "we" ? 90 : 0);
                }
                else
                {
                    _anvilRenderer = null;
                }
            }
        }
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        TreeAttribute invtree = new();
        _inventory.ToTreeAttributes(invtree);
        tree["inventory"] = invtree;
    }

    #region Inventory
    public override void OnReceivedClientPacket(IPlayer player, int packetid, byte[] data)
    {
        // Ids below 1000 are inventory-sync packets; after applying one, the chunk is marked
        // modified so the change gets saved, and nothing else is handled.
        if (packetid < 1000)
        {
            _inventory.InvNetworkUtil.HandleClientPacket(player, packetid, data);

            // Tell server to save this chunk to disk again
            Api.World.BlockAccessor.GetChunkAtBlockPos(new BlockPos(Pos.X, Pos.Y, Pos.Z)).MarkModified();

            return;
        }

        if (packetid == 1001 && player.InventoryManager != null)
        {
            player.InventoryManager.CloseInventory(Inventory);
        }
    }

    public override void OnReceivedServerPacket(int packetid, byte[] data)
    {
        if (packetid == 1000)
        {
            // A dialog that is already open is reused; OnClosed clears the field so the next 1000
            // packet builds a new one.
            if (_dialog == null || !_dialog.IsOpened())
            {
                _dialog = new GuiAnvilPile(Block.GetPlacedBlockName(Api.World, Pos), _inventory, Pos, Api as ICoreClientAPI);
                _dialog.TryOpen();
                _dialog.OnClosed += () => _dialog = null;
            }
        }

        if (packetid == 1001)
        {
            Api.World.Player.InventoryManager.CloseInventory(_inventory);
        }
    }

    public override bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel)
    {
        // Only the first selection box opens the inventory; clicks on other boxes are not handled
        // here.
        if (blockSel.SelectionBoxIndex > 0)
        {
            return false;
        }

        // The server opens the inventory and tells the client with packet 1000; true is returned
        // on both sides so the click counts as handled.
        if (Api.IsServerSide())
        {
            ((ICoreServerAPI)Api).Network.SendBlockEntityPacket((IServerPlayer)byPlayer, Pos, 1000, null);
            byPlayer.InventoryManager.OpenInventory(_inventory);
        }
        return true;
    }

    /// <summary>
    /// Runs on each step of a hammer interaction, where false stops the interaction. On the client
    /// it returns true once the tool, trussell and cooldown checks pass, and the server decides
    /// whether anything is made.
    /// </summary>
    public bool OnBlockInteractStep(IWorldAccessor world, IPlayer byPlayer)
    {
        IPlayerInventoryManager invs = byPlayer.InventoryManager;
        Config config = Api.ModLoader.GetModSystem<CoinageModSystem>().Config;

        // A non-hammer fails silently, while a hammer below the configured tier also shows an
        // error to the player, sent from the server.
        if (invs.ActiveHotbarSlot?.Itemstack?.Item is not ItemHammer item || item.ToolTier < config.RequiredHammerToolTier)
        {
            if (invs.ActiveHotbarSlot?.Itemstack?.Item is ItemHammer && Api.IsServerSide())
            {
                (Api as ICoreServerAPI).SendIngameError(byPlayer as IServerPlayer, "need-better-hammer", LangUtils.Get("need-better-hammer"));
            }
            return false;
        }

        ItemSlot itemslot = byPlayer.Entity.LeftHandItemSlot;
        ItemStack? trussellStack = itemslot?.Itemstack;

        if (trussellStack?.Item is not ItemTrussell || !trussellStack.GetCoinDesignId().HasValue)
        {
            return false;
        }

        // A rejected strike leaves _lastHit unchanged, so the cooldown keeps counting from the
        // last accepted hit.
        if ((DateTime.UtcNow - _lastHit).TotalMilliseconds < config.HammerCooldownMilliseconds)
        {
            return false;
        }

        _lastHit = DateTime.UtcNow;

        if (Api.IsServerSide())
        {
            if (CanMakeCoin || CanMakeTrussell)
            {
                Random rand = Api.World.Rand;
                long coinDesignId = trussellStack.GetCoinDesignId().Value;

                // Small random drift for the dropped coin: x and z each fall between -0.025 and
                // just under 0.025, with a fixed upward 0.05.
                Vec3d motion = new Vec3d(
                    (rand.NextDouble() - 0.5) / 20,
                    0.05,
                    (rand.NextDouble() - 0.5) / 20
                );

                // The planchet slot holds either a planchet or a trussell, so at most one of the
                // two branches applies.
                if (CanMakeCoin)
                {
                    long coinShapeId = PlanchetSlot.Itemstack.GetCoinShapeId().Value;
                    // The coin code replaces part 0 of the planchet's code with "coin", e.g.
                    // "planchet-copper" becomes "coin-copper"; the coin takes the left-hand
                    // trussell's design and the planchet's shape.
                    ItemStack coin = new(Api.World.GetItem(PlanchetSlot.Itemstack.Item.CodeWithPart("coin", 0)), 1);
                    PlanchetSlot.TakeOut(1);
                    coin.Attributes.SetLong(CollectibleUtils.CoinDesignAttributeKey, coinDesignId);
                    CollectibleUtils.SetCoinShapeId(coin, coinShapeId);

                    Api.World.SpawnItemEntity(coin, Pos.ToVec3d().AddCopy(new Vec3d(0.5, 0.5, 0.5)), motion);

                    // rand.Next(1, 3) yields 1 or 2, picking one of two anvil hit sounds.
                    Api.World.PlaySoundAt(new AssetLocation($"sounds/effect/anvilhit{rand.Next(1, 3)}"), Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, null, true, 32, 0.75f);
                }
                else if (CanMakeTrussell)
                {
                    // The design is copied onto the trussell lying on the anvil, so it can later
                    // stamp the same design.
                    PlanchetSlot.Itemstack.Attributes.SetLong(CollectibleUtils.CoinDesignAttributeKey, coinDesignId);
                    Api.World.PlaySoundAt(new AssetLocation("sounds/effect/anvilmergehit"), Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, null, true, 32, 0.75f);
                }

                // Each successful strike wears the anvil die, the left-hand trussell and the
                // hammer once apiece.
                AnvilSlot.Itemstack.Collectible.DamageItem(world, byPlayer.Entity, AnvilSlot);
                trussellStack.Collectible.DamageItem(world, byPlayer.Entity, itemslot);
                invs.ActiveHotbarSlot.Itemstack.Collectible.DamageItem(world, byPlayer.Entity, invs.ActiveHotbarSlot);
            }
            else
            {
                return false;
            }
        }

        return true;
    }
    #endregion Inventory

    void OnSlotModified(int slotid)
    {
        // Only changes to slot 0 matter; the block is redrawn when an anvil is present after the
        // change or was present before it.
        if (slotid == 0 && Api.IsServerSide())
        {
            if (HasAnvil)
            {
                if (!HadAnvil)
                {
                    Api.World.PlaySoundAt(new AssetLocation("sounds/block/planks"), Pos.X, Pos.Y, Pos.Z, null, true, 32);
                }
                MarkDirty(true);
                HadAnvil = true;
            }
            else if (HadAnvil)
            {
                MarkDirty(true);
                HadAnvil = false;
            }
        }
    }

    public override void OnBlockRemoved()
    {
        _inventory.SlotModified -= OnSlotModified;
        // Closing the dialog and disposing the renderer keeps neither alive after the block is
        // gone; the handler is detached so the inventory stops calling back.
        _dialog?.TryClose();
        _anvilRenderer?.Dispose();
        base.OnBlockRemoved();
    }

    public override void OnBlockUnloaded()
    {
        // Same teardown as removal, since an unloaded block entity no longer draws or reacts to
        // slot changes.
        _inventory.SlotModified -= OnSlotModified;
        _dialog?.TryClose();
        _anvilRenderer?.Dispose();

        base.OnBlockUnloaded();
    }

    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
    {
        // The builder is cleared first, so only the missing-part hints show; with both parts
        // present the info stays empty.
        dsc.Clear();

        if (!HasPlanchet)
        {
            dsc.AppendLine(LangUtils.Get("missing-planchets"));
        }
        if (!HasAnvil)
        {
            dsc.AppendLine(LangUtils.Get("missing-anvil"));
        }
    }
}
