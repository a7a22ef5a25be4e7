// Stand-in for Vintage Story (the game can't be had here): the mod's grid recipes, loaded and matched against a crafting grid as the game's crafting does.
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace Vintagestory.Host;

public partial class GameHost
{
    List<GridRecipe> _gridRecipes;

    public List<GridRecipe> GridRecipes => _gridRecipes ??= LoadGridRecipes();

    List<GridRecipe> LoadGridRecipes()
    {
        var recipes = new List<GridRecipe>();
        foreach (var file in Directory.GetFiles(Path.Combine(_modFolder, "assets", ModInfo.ModID, "recipes", "grid"), "*.json").Order())
        {
            var json = JObject.Parse(File.ReadAllText(file));
            var ingredients = ((JObject)json["ingredients"]).Properties().ToList();
            var named = ingredients.FirstOrDefault(p => p.Value["name"] != null);
            // Only allowedVariants narrows the variants here; skipVariants in the recipe is not
            // read.
            foreach (var variant in named == null ? [null] : Variants(named.Value))
            {
                string Fill(JToken code, bool isNamed) =>
                    variant == null ? code.ToString() : isNamed ? code.ToString().Replace("*", variant) : code.ToString().Replace($"{{{named.Value["name"]}}}", variant);
                recipes.Add(new GridRecipe
                {
                    Name = json["name"].ToString(),
                    IngredientPattern = json["ingredientPattern"].ToString().Replace(",", ""),
                    Width = json["width"].Value<int>(),
                    Height = json["height"].Value<int>(),
                    Ingredients = ingredients.ToDictionary(p => p.Name, p => new GridRecipeIngredient { Code = Fill(p.Value["code"], p == named) }),
                    Output = new GridRecipeIngredient { Code = Fill(json["output"]["code"], false), Quantity = json["output"]["quantity"]?.Value<int>() ?? 1 },
                    Attributes = json["attributes"] is JObject attributes ? new JsonObject(attributes) : null,
                    CopyAttributesFrom = json["copyAttributesFrom"]?.ToString(),
                });
            }
        }
        return recipes;
    }

    IEnumerable<string> Variants(JToken named)
    {
        string code = named["code"].ToString();
        var allowed = named["allowedVariants"]?.ToObject<string[]>();
        return ServerApi.World.Items.Select(i => i.Code.ToString()).Where(c => WildcardUtil.Match(code, c))
            .Select(c => c[code.IndexOf('*')..]).Where(v => allowed?.Contains(v) != false);
    }

    /// <summary>
    /// Returns the output without taking any ingredients out of the grid.
    /// </summary>
    public ItemStack CraftGrid(int gridWidth, params ItemStack[] grid)
    {
        var slots = grid.Select(stack => (ItemSlot)new DummySlot(stack)).ToArray();
        foreach (var recipe in GridRecipes)
        {
            if (!Matches(recipe, slots, gridWidth) || !ServerApi.ModLoader.GetModSystem<CharacterSystem>().Event_MatchesGridRecipe(ServerPlayer, recipe, slots, gridWidth))
            {
                continue;
            }
            var output = new ItemSlot(null) { Itemstack = new ItemStack(ServerApi.World.GetItem(recipe.Output.Code), recipe.Output.Quantity) };
            if (recipe.CopyAttributesFrom != null)
            {
                output.Itemstack.Attributes = slots.First(s => Fits(recipe.Ingredients[recipe.CopyAttributesFrom], recipe, s)).Itemstack.Attributes.Clone();
            }
            output.Itemstack.Collectible.OnCreatedByCrafting(slots, output, recipe);
            return output.Itemstack;
        }
        return null;
    }

    /// <summary>
    /// Tries the pattern only unmirrored at each offset and never as shapeless, which the game's
    /// grid recipes also allow.
    /// </summary>
    static bool Matches(GridRecipe recipe, ItemSlot[] slots, int gridWidth)
    {
        for (int dy = 0; dy + recipe.Height <= slots.Length / gridWidth; dy++)
        {
            for (int dx = 0; dx + recipe.Width <= gridWidth; dx++)
            {
                if (slots.Select((slot, i) => Fits(IngredientAt(recipe, i % gridWidth - dx, i / gridWidth - dy), recipe, slot)).All(fits => fits))
                {
                    return true;
                }
            }
        }
        return false;
    }

    static GridRecipeIngredient IngredientAt(GridRecipe recipe, int x, int y) =>
        x < 0 || y < 0 || x >= recipe.Width || y >= recipe.Height ? null : recipe.Ingredients.GetValueOrDefault(recipe.IngredientPattern[y * recipe.Width + x].ToString());

    /// <summary>
    /// Checks only the code and the collectible's own test; the stack size is not compared with the
    /// quantity the ingredient asks for.
    /// </summary>
    static bool Fits(GridRecipeIngredient ingredient, GridRecipe recipe, ItemSlot slot) =>
        ingredient == null ? slot.Empty : !slot.Empty && WildcardUtil.Match(ingredient.Code.ToString(), slot.Itemstack.Collectible.Code.ToString())
            && slot.Itemstack.Collectible.MatchesForCrafting(slot.Itemstack, recipe, ingredient);
}
