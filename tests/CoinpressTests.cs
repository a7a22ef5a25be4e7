/*
 * Builds a north-facing coin press with a designed copper trussell in the stamp section and a
 * copper anvil die in the base. The tests then feed planchets and work the screw, either by hand
 * or through a powered autofeeder. Interact sends the section as the selection box index, with an
 * optional hold time. Finished coins come out as item entities in the world, and Dropped collects
 * them. FillPress must run before any planchets or screw interactions.
 */
using Coinage.BlockEntities;
using Coinage.Classes.Enums;
using Coinage.Database.Entities;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent.Mechanics;
using Xunit;

namespace Coinage.Tests;

public class CoinpressTests
{
    static readonly BlockPos PressPos = new(10, 5, 10);
    /// <summary>
    /// The feeder sits on the neighbouring block one step along +Z from the press.
    /// </summary>
    static readonly BlockPos FeederPos = new(10, 5, 11);

    static void Give(TestHost test, int slot, string code, int quantity = 1, Action<ItemStack> setup = null)
    {
        test.Host.GiveItem(slot, code, quantity, setup);
        test.Host.SetActiveSlot(slot);
    }

    /// <summary>
    /// Creates a design with an empty 16-cell voxel map and returns its id. The id is written as
    /// coinType on the trussell, which goes into the stamp section from slot 0, and the die into
    /// the base from slot 1.
    /// </summary>
    static long FillPress(TestHost test)
    {
        long design = test.Server.CoinDesignDB.CreateCoinDesign(new CoinDesign { Name = "Crown", CreatedBy = "Tester", VoxelMap = new ushort[16] }).Id;
        test.Host.PlaceBlock("coinage:coinpress-north", PressPos);
        Give(test, 0, "coinage:trussell-copper", 1, s => s.Attributes.SetLong("coinType", design));
        Interact(test, EnumCoinpressSection.Stamp);
        Give(test, 1, "coinage:anvildie-copper");
        Interact(test, EnumCoinpressSection.Base);
        return design;
    }

    static bool Interact(TestHost test, EnumCoinpressSection section, float holdSeconds = 0) => test.Host.InteractBlock(PressPos, (int)section, holdSeconds);

    /// <summary>
    /// Item stacks of every item entity loaded on the server, which is where stamped coins end up.
    /// </summary>
    static List<ItemStack> Dropped(TestHost test) => test.Host.ServerApi.World.LoadedEntities.Values.OfType<EntityItem>().Select(e => e.Itemstack).ToList();

    /// <summary>
    /// Finds the single hotbar stack whose collectible is T and returns its remaining durability.
    /// Single throws if there is none or more than one.
    /// </summary>
    static int Durability<T>(TestHost test)
    {
        var stack = test.Host.ServerPlayer.InventoryManager.Hotbar.Select(s => s.Itemstack).Single(s => s?.Collectible is T);
        return stack.Collectible.GetRemainingDurability(stack);
    }

    [Fact]
    public void PressStampsCoinFromPlanchetWithTrussellDesign()
    {
        using var test = new TestHost();
        long design = FillPress(test);
        Assert.Contains("Missing planchets", test.Host.GetBlockInfo(PressPos));
        // Five medium planchets with shape -3. One interaction loads one of them, so four stay in
        // slot 2.
        Give(test, 2, "coinage:planchet-copper-md", 5, s => s.Attributes.SetLong("coinShape", -3));
        Interact(test, EnumCoinpressSection.Planchets);
        Assert.Contains("Ready to stamp coins", test.Host.GetBlockInfo(PressPos));

        // Holding the screw for 3.5 s, interacting again and ticking 500 ms yields exactly one
        // coin. Its size and shape come from the planchet and its design from the trussell.
        Interact(test, EnumCoinpressSection.Screw, 3.5f);
        Interact(test, EnumCoinpressSection.Screw);
        test.Host.TickFor(500);

        var coin = Assert.Single(Dropped(test));
        Assert.Equal("coinage:coin-copper-md", coin.Collectible.Code.ToString());
        Assert.Equal(-3, coin.Attributes.GetLong("coinShape"));
        Assert.Equal(design, coin.Attributes.GetLong("coinType"));
        Assert.Contains("Missing planchets", test.Host.GetBlockInfo(PressPos));

        // An empty active slot makes the stamp and base interactions hand both tools back. After
        // one coin they read 499 and 999 durability.
        test.Host.SetActiveSlot(3);
        Interact(test, EnumCoinpressSection.Stamp);
        Interact(test, EnumCoinpressSection.Base);
        Assert.Equal(4, test.Host.ServerPlayer.InventoryManager.Hotbar[2].StackSize);
        Assert.Equal(499, Durability<Items.ItemTrussell>(test));
        Assert.Equal(999, Durability<Items.ItemAnvilDie>(test));
        Assert.Contains("Missing a designed trussell", test.Host.GetBlockInfo(PressPos));
    }

    [Fact]
    public void BlankTrussellIsRefused()
    {
        using var test = new TestHost();
        test.Host.PlaceBlock("coinage:coinpress-north", PressPos);
        Give(test, 0, "coinage:trussell-copper");

        // A trussell without coinType is refused with the missingcoinid error and stays in the
        // hand.
        Assert.False(Interact(test, EnumCoinpressSection.Stamp));
        Assert.Contains("missingcoinid: This trussell has no design yet.", test.Host.ClientApi.IngameErrors);
        Assert.NotNull(test.Host.ServerPlayer.InventoryManager.Hotbar[0].Itemstack);
    }

    [Fact]
    public void ReleasedScrewPausesAndLocksItemsUntilUnscrewed()
    {
        using var test = new TestHost();
        FillPress(test);
        Give(test, 2, "coinage:planchet-copper-md", 1, s => s.Attributes.SetLong("coinShape", -3));
        Interact(test, EnumCoinpressSection.Planchets);

        // A 0.2 s hold followed by a second interaction stamps nothing yet, and the stamp section
        // stays locked.
        Interact(test, EnumCoinpressSection.Screw, 0.2f);
        test.Host.TickFor(1000);
        Interact(test, EnumCoinpressSection.Screw);
        Assert.Empty(Dropped(test));
        Assert.False(Interact(test, EnumCoinpressSection.Stamp));

        // Interacting the screw again after more ticks lets the coin drop, and the client press
        // then reports Reversing.
        test.Host.TickFor(1000);
        Interact(test, EnumCoinpressSection.Screw);
        test.Host.TickFor(1000);
        Assert.Single(Dropped(test));
        Assert.True(test.Host.ClientApi.World.BlockAccessor.GetBlockEntity<BECoinpress>(PressPos).Reversing);
    }

    [Fact]
    public void PoweredFeederStampsCoinsAndPausesWithoutPower()
    {
        using var test = new TestHost();
        test.Host.PlaceBlock("coinage:pressautofeed-south", FeederPos);
        FillPress(test);
        Give(test, 2, "coinage:planchet-copper-md", 2, s => s.Attributes.SetLong("coinShape", -3));
        // Interacting the feeder with two planchets in hand loads them into the feeder.
        test.Host.InteractBlock(FeederPos);
        var feeder = test.Host.ServerApi.World.BlockAccessor.GetBlockEntity<BECoinpressAutofeeder>(FeederPos);
        var power = feeder.GetBehavior<BEBehaviorMPConsumer>();

        // While the feeder runs on network power, the screw refuses manual use.
        power.JoinNetwork(1);
        test.Host.TickFor(3500);
        Assert.False(Interact(test, EnumCoinpressSection.Screw));
        // With power gone, ten seconds pass without a coin while one planchet waits in the press
        // slot. Restoring power finishes both coins and empties the feeder.
        power.LeaveNetwork();
        test.Host.TickFor(10000);
        Assert.Empty(Dropped(test));
        Assert.Equal(1, feeder.Coinpress.PlanchetSlot.StackSize);

        power.JoinNetwork(1);
        test.Host.TickFor(16000);
        Assert.Equal(2, Dropped(test).Count);
        Assert.True(feeder.Inventory[0].Empty);
    }
}
