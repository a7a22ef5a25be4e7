/*
 * Drives the coin shaper dialog through a test host and checks what gets stored. Clicks on a
 * 16-by-16 grid of the canvas build an outline, and the next button checks it and moves to the
 * positioning step. In that step the slider, canvas drags and the center and maximize buttons
 * place the design box before create stores the shape. The tests then read shape 1 from the
 * server's shape store and the coinShape attribute on the punch held on each side. Every test
 * opens the dialog through OpenWithOutline, which also presses next.
 */
using Coinage.Gui;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Xunit;

namespace Coinage.Tests;

public class CoinShaperTests
{
    /// <summary>
    /// Opens the shaper on a copper punch, clicks each given grid point with its mouse button, then
    /// presses next and ticks so the outline check has run before the caller looks at the dialog.
    /// </summary>
    static GuiCoinShaper OpenWithOutline(TestHost test, params (int X, int Y, EnumMouseButton Button)[] clicks)
    {
        var dialog = CoinDesignerTests.Open<GuiCoinShaper>(test, "coinage:punch-copper");
        // Cell size: the canvas inner width, less a 40/3 margin, split into 16 cells.
        double box = (dialog.SingleComposer.GetCustomDraw("canvas").Bounds.InnerWidth - 40 / 3.0) / 16;
        foreach (var (x, y, button) in clicks)
        {
            // A click is a zero-length drag at grid point (x, y), shifted by half the margin,
            // 20/3.
            CoinDesignerTests.Drag(dialog, "canvas", 20 / 3.0 + x * box, 20 / 3.0 + y * box, 20 / 3.0 + x * box, 20 / 3.0 + y * box, button);
        }
        dialog.SingleComposer.GetButton("nextButton").Press();
        test.Host.Tick();
        return dialog;
    }

    /// <summary>
    /// Position is rounded to two decimals so the asserted values tolerate float drift from the
    /// drag arithmetic. Shape id 1 is the first shape created in a fresh host.
    /// </summary>
    static (float, float, float) Placement(TestHost test)
    {
        var shape = test.Server.CoinShapeDB.GetCoinShape(1);
        return (MathF.Round(shape.DesignPosition.X, 2), MathF.Round(shape.DesignPosition.Y, 2), shape.DesignScale);
    }

    [Fact]
    public void ShapeMadeInTheShaperIsStoredAndWrittenOnThePunch()
    {
        using var test = new TestHost();
        const EnumMouseButton L = EnumMouseButton.Left;
        // The expected outline below shows that the left then right click on (5, 9) leaves no
        // point, and that (8, 2), lying on the top edge, is not kept.
        var dialog = OpenWithOutline(test, (2, 2, L), (14, 2, L), (14, 14, L), (5, 9, L), (5, 9, EnumMouseButton.Right), (2, 14, L), (8, 2, L));
        // The slider value 40 comes back as a design scale of 0.4.
        dialog.SingleComposer.GetSlider("slider").TriggerChange(40);
        CoinDesignerTests.Drag(dialog, "canvas", 150, 150, 171, 150);
        dialog.SingleComposer.GetTextInput("coinShapeName").SetValue("Square");
        dialog.SingleComposer.GetButton("createButton").Press();
        // The ticks let the create request reach the server and the updated punch reach both
        // players.
        test.Host.TickFor(100);

        var shape = test.Server.CoinShapeDB.GetCoinShape(1);
        Assert.Equal(("Square", "Tester"), (shape.Name, shape.CreatedBy));
        Assert.Equal([new FastVec2i(2, 2), new FastVec2i(14, 2), new FastVec2i(14, 14), new FastVec2i(2, 14)], shape.ShapePoints);
        Assert.Equal((0.36f, 0.3f, 0.4f), Placement(test));
        Assert.Equal(1, test.Host.ServerPlayer.InventoryManager.Hotbar[0].Itemstack.Attributes.GetLong("coinShape"));
        Assert.Equal(1, test.Host.ClientPlayer.InventoryManager.Hotbar[0].Itemstack.Attributes.GetLong("coinShape"));
    }

    [Fact]
    public void PositioningCentersAndMaximizesTheBoxAndCreateNeedsANameAndABoxInside()
    {
        using var test = new TestHost();
        // An L-shaped outline with six corners.
        var ell = new[] { (2, 2), (8, 2), (8, 8), (14, 8), (14, 14), (2, 14) };
        var dialog = OpenWithOutline(test, ell.Select(p => (p.Item1, p.Item2, EnumMouseButton.Left)).ToArray());
        // Going back and forward again must keep the outline and still pass the check.
        dialog.SingleComposer.GetButton("backButton").Press();
        test.Host.Tick();
        dialog.SingleComposer.GetButton("nextButton").Press();
        test.Host.Tick();
        var c = dialog.SingleComposer;
        // With no name entered, create reports the name error first.
        c.GetButton("createButton").Press();
        Assert.Equal(Lang.Get("coinage:shaper-empty-name-error"), c.GetDynamicText("errorText").Text);
        c.GetTextInput("coinShapeName").SetValue("Ell");
        // This drag moves the design box out of the outline, so create is refused with the
        // position error.
        CoinDesignerTests.Drag(dialog, "canvas", 100, 250, 200, 150);
        c.GetButton("createButton").Press();
        Assert.Equal(Lang.Get("coinage:shaper-invalid-position-error"), c.GetDynamicText("errorText").Text);
        // Center then maximize fix the placement, giving the asserted 0.19, 0.5 and 0.31.
        c.GetButton("centerButton").Press();
        c.GetButton("maximizeButton").Press();
        c.GetButton("createButton").Press();
        test.Host.TickFor(100);

        Assert.Equal((0.19f, 0.5f, 0.31f), Placement(test));
    }

    [Theory]
    [InlineData(new[] { 2, 2, 10, 2 }, "shape-error-minimum-points")]
    [InlineData(new[] { 2, 2, 10, 2, 2, 10, 10, 10 }, "shape-error-intersection")]
    [InlineData(new[] { 2, 2, 5, 2, 8, 2 }, "shape-error-negative-area")]
    public void NextRefusesABadOutline(int[] points, string error)
    {
        using var test = new TestHost();
        var dialog = OpenWithOutline(test, points.Chunk(2).Select(p => (p[0], p[1], EnumMouseButton.Left)).ToArray());

        Assert.Equal(Lang.Get("coinage:" + error), dialog.SingleComposer.GetDynamicText("errorText").Text);
        // No slider means the dialog stayed on the outline step.
        Assert.Null(dialog.SingleComposer.GetSlider("slider"));
    }
}
