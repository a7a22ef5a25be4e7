/*
 * Checks the coin-family items: names and tooltips resolved from the design and shape stores once
 * the client has loaded them, and stacking that depends on coinType and coinShape. It also covers
 * temperature handling, creative planchet variants, the admire animation on sneak, and the punch
 * and trussell grid recipes with their permission gate. Legacy item codes must be rewritten to
 * current codes with a coinShape attribute. Ids and Stack build the stacks, and an attribute is
 * written only when a value is given.
 */
using System.Text;
using Coinage.Database;
using Coinage.Database.Entities;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace Coinage.Tests;

public class ItemTests
{
    /// <summary>
    /// A triangle on the 16-grid whose design box sits at (0.375, 0.5) with scale 0.25. It is
    /// internal so other tests can store the same shape.
    /// </summary>
    internal static CoinShape Triangle() => new()
    {
        Name = "Tri",
        CreatedBy = "Other",
        ShapePoints = [new(8, 1), new(15, 15), new(1, 15)],
        DesignPosition = new FastVec2f(0.375f, 0.5f),
        DesignScale = 0.25f,
    };

    /// <summary>
    /// Writes coinType and coinShape only for non-null ids, so a null leaves the attribute absent.
    /// Returns the same stack for chaining.
    /// </summary>
    internal static ItemStack Ids(ItemStack stack, long? design, long? shape)
    {
        foreach (var (key, id) in new[] { ("coinType", design), ("coinShape", shape) })
        {
            if (id != null)
            {
                stack.Attributes.SetLong(key, id.Value);
            }
        }
        return stack;
    }

    static ItemStack Stack(TestHost test, string code, int size = 1, long? design = null, long? shape = null, int durability = 0)
    {
        var stack = Ids(new ItemStack(test.Host.ServerApi.World.GetItem(new AssetLocation(code)), size), design, shape);
        // A durability of 0 keeps the item's default.
        if (durability > 0)
        {
            stack.Attributes.SetInt("durability", durability);
        }
        return stack;
    }

    [Fact]
    public void NamesAndTooltipsComeFromDesignAndShapeOnceLoaded()
    {
        using var test = new TestHost();
        var design = test.Server.CoinDesignDB.CreateCoinDesign(new CoinDesign { Name = "Crown", CreatedBy = "Tester", VoxelMap = new ushort[16] });
        var shape = test.Server.CoinShapeDB.CreateCoinShape(Triangle());
        test.Host.GiveItem(0, "coinage:coin-copper-lg", 1, s => Ids(s, design.Id, shape.Id));
        test.Host.GiveItem(1, "coinage:punch-copper", 1, s => Ids(s, null, shape.Id));
        test.Host.GiveItem(2, "coinage:trussell-copper", 1, s => Ids(s, design.Id, null));
        test.Host.GiveItem(3, "coinage:planchet-copper-lg", 1, s => Ids(s, null, shape.Id));
        var hotbar = test.Host.ClientPlayer.InventoryManager.Hotbar.Take(4).ToList();

        // Before the stores reply, designed items show loading placeholders. The planchet's name
        // does not depend on its shape.
        Assert.Equal(["Loading design...", "Loading shape...", "Loading design...", "Copper planchet"], hotbar.Select(s => s.GetStackName()));
        // After the ticks the coin shows the bare design name, while the punch and trussell put
        // the shape or design name in brackets.
        test.Host.TickFor(400);

        Assert.Equal(["Crown", "Punch (Tri)", "Trussell (Crown)", "Copper planchet"], hotbar.Select(s => s.GetStackName()));
        var info = hotbar.Select(s =>
        {
            var text = new StringBuilder();
            s.Itemstack.Collectible.GetHeldItemInfo(s, text, test.Host.ClientApi.World, false);
            return text.ToString();
        }).ToList();
        // The coin tooltip carries the shape name, designer, shaper, size and shape id.
        Assert.All(new[] { "Shape: Tri", "Designed by Tester", "Shaped by Other", "Size: Large", $"Shape id: {shape.Id}" }, line => Assert.Contains(line, info[0]));
        Assert.Contains("Shaped by Other", info[1]);
        Assert.Contains($"Design id: {design.Id}", info[2]);
        Assert.Contains("Name: Tri", info[3]);
    }

    [Theory]
    [InlineData("coinage:coin-copper-sm", 1L, -6L, 5)]
    [InlineData("coinage:coin-copper-sm", 2L, -6L, 0)]
    [InlineData("coinage:coin-copper-sm", 1L, -3L, 0)]
    [InlineData("coinage:planchet-copper-sm", null, -6L, 5)]
    [InlineData("coinage:planchet-copper-sm", null, -3L, 0)]
    public void DiscsMergeOnlyWithTheSameDesignAndShape(string code, long? design, long shape, int moved)
    {
        using var test = new TestHost();
        // The sink holds one stack with design 1 (none for planchets) and shape -6. All five move
        // only when both ids match: design 2 or shape -3 moves none.
        var sink = new DummySlot(Stack(test, code, 1, design == null ? null : 1, -6));

        Assert.Equal(moved, new DummySlot(Stack(test, code, 5, design, shape)).TryPutInto(test.Host.ServerApi.World, sink, 5));
    }

    [Fact]
    public void DiscsDropTemperatureBelowRoomAndPlanchetsListLegacyShapes()
    {
        using var test = new TestHost();
        var coin = Stack(test, "coinage:coin-gold-md");
        coin.Collectible.SetTemperature(null, coin, 300);
        Assert.Equal(300, coin.Collectible.GetTemperature(null, coin));
        // At 24 the temperature attribute is removed entirely, whereas 300 was kept.
        coin.Collectible.SetTemperature(null, coin, 24);
        Assert.False(coin.Attributes.HasAttribute("temperature"));

        var planchet = test.Host.ClientApi.World.GetItem(new AssetLocation("coinage:planchet-copper-sm"));
        // The creative tab lists one small copper planchet for each shape from -6 to -1.
        Assert.Equal([-6L, -5L, -4L, -3L, -2L, -1L], planchet.CreativeInventoryStacks.Single().Stacks.Select(s => s.ResolvedItemstack.Attributes.GetLong("coinShape")));
    }

    [Fact]
    public void SneakingWithACoinPlaysAdmireCoin()
    {
        using var test = new TestHost();
        test.Host.GiveItem(0, "coinage:coin-copper-sm");
        var players = new IPlayer[] { test.Host.ServerPlayer, test.Host.ClientPlayer };

        // Sneaking with a coin while idle starts admirecoin on both the server and client player,
        // and releasing the controls stops it.
        test.Host.SetControls(sneak: true);
        test.Host.IdleHeldItem();
        Assert.All(players, p => Assert.True(p.Entity.AnimManager.IsAnimationActive("admirecoin")));

        test.Host.SetControls();
        test.Host.IdleHeldItem();
        Assert.All(players, p => Assert.False(p.Entity.AnimManager.IsAnimationActive("admirecoin")));
    }

    [Theory]
    [InlineData(-6L, "coinage:planchet-copper-sm", 6)]
    [InlineData(-2L, "coinage:planchet-copper-md", 4)]
    [InlineData(null, null, 0)]
    public void PunchCutsPlanchetsOfItsShapeSize(long? shape, string expected, int quantity)
    {
        using var test = new TestHost();
        // Shape -6 cuts six small planchets and -2 four medium ones, each carrying the punch's
        // shape. A punch without a shape crafts nothing.
        var output = test.Host.CraftGrid(2, Stack(test, "coinage:punch-copper", 1, null, shape), Stack(test, "game:metalplate-copper"));

        Assert.Equal((expected, quantity, shape), (output?.Collectible.Code.ToString(), output?.StackSize ?? 0, output?.Attributes.TryGetLong("coinShape")));
    }

    [Fact]
    public void PunchRepairRestoresDurabilityAndKeepsTheShape()
    {
        using var test = new TestHost();
        // A silver punch at 10 durability plus a silver plate comes back at 500 with shape -4
        // kept.
        var output = test.Host.CraftGrid(1, Stack(test, "coinage:punch-silver", 1, null, -4, 10), Stack(test, "game:metalplate-silver"));

        Assert.Equal((500, -4L), (output.Collectible.GetRemainingDurability(output), output.Attributes.GetLong("coinShape")));
    }

    [Theory]
    [InlineData(3L, 500, 450)]
    [InlineData(3L, 50, null)]
    [InlineData(null, 500, null)]
    public void TrussellBlankNeedsADesignAndDurabilityAboveSmoothing(long? design, int durability, int? expected)
    {
        using var test = new TestHost();
        // Smoothing a designed trussell costs 50 durability (500 to 450). A trussell at 50 or
        // without a design yields no output.
        var output = test.Host.CraftGrid(1, Stack(test, "coinage:trussell-gold", 1, design, null, durability));

        Assert.Equal(expected, output?.Collectible.GetRemainingDurability(output));
    }

    [Theory]
    [InlineData(false, false, true)]
    [InlineData(true, false, false)]
    [InlineData(true, true, true)]
    public void CraftingPermissionGate(bool required, bool privileged, bool crafted)
    {
        using var test = new TestHost();
        // With the gate off anything crafts. With it on, crafting needs the configured privilege:
        // the tester has chat but not mint.
        CoinageModSystem.StaticSelf.Config.RequireCreateCoinPermissionToCraftCoinageItems = required;
        CoinageModSystem.StaticSelf.Config.CreateCoinPrivilege = privileged ? "chat" : "mint";

        Assert.Equal(crafted, test.Host.CraftGrid(2, Stack(test, "coinage:punch-copper", 1, null, -6), Stack(test, "game:metalplate-copper")) != null);
    }

    [Fact]
    public void LegacyStacksMigrateWhenInventoriesOpenAndContainersInitialize()
    {
        using var test = new TestHost();
        var inventory = test.Host.ServerPlayer.InventoryManager;
        // Legacy coin code with a shape in its name and design 12. It must become coin-gold-md
        // with shape -2, keeping size and design.
        inventory.Hotbar[0].Itemstack = Stack(test, "coinage:coin-gold-square-md", 7, design: 12);
        var slots = new TreeAttribute();
        // A legacy planchet nested in the backpack's slot attributes, which must become
        // planchet-copper-lg with shape -4 once the inventories open.
        slots.SetItemstack("slot-1", Stack(test, "coinage:planchet-copper-circle-lg", 3));
        inventory.Backpack[0].Itemstack = Stack(test, "game:backpack");
        inventory.Backpack[0].Itemstack.Attributes["backpack"] = new TreeAttribute { ["slots"] = slots };
        inventory.Backpack.AfterBlocksLoaded(test.Host.ServerApi.World);

        inventory.OpenInventory(inventory.Hotbar);
        inventory.OpenInventory(inventory.Backpack);

        var coin = inventory.Hotbar[0].Itemstack;
        Assert.Equal(("coinage:coin-gold-md", 7, -2L, 12L), (coin.Collectible.Code.ToString(), coin.StackSize, coin.Attributes.GetLong("coinShape"), coin.Attributes.GetLong("coinType")));
        var planchet = inventory.Backpack[0].Itemstack.Attributes.GetTreeAttribute("backpack").GetTreeAttribute("slots").GetItemstack("slot-1");
        Assert.Equal(("coinage:planchet-copper-lg", 3, -4L), (planchet.Collectible.Code.ToString(), planchet.StackSize, planchet.Attributes.GetLong("coinShape")));

        var pos = new BlockPos(2, 1, 2);
        test.Host.PlaceBlock("game:groundstorage", pos);
        // A legacy coin in ground storage is migrated when the container initializes on the server
        // (shape -6) but left untouched on the client.
        foreach (var api in new ICoreAPI[] { test.Host.ClientApi, test.Host.ServerApi })
        {
            var container = api.World.BlockAccessor.GetBlockEntity<BlockEntityContainer>(pos);
            container.Inventory[0].Itemstack = new ItemStack(api.World.GetItem(new AssetLocation("coinage:coin-copper-circle-sm")), 2);
            container.Initialize(api);
            Assert.Equal(api == test.Host.ServerApi ? -6 : null, container.Inventory[0].Itemstack.Attributes.TryGetLong("coinShape"));
        }
    }
}
