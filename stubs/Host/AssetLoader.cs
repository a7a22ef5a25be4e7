// Stand-in for Vintage Story (the game can't be had here): reads a mod folder's item and block types, expanding variants, as the game does.
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace Vintagestory.Host;

public static class AssetLoader
{
    public static IEnumerable<(string Path, VariantDictionary Variant)> ExpandVariants(JObject type)
    {
        var results = new List<(string, VariantDictionary)> { (type["code"]!.ToString(), new VariantDictionary()) };
        // Every group is multiplied with the ones before it; the game's variant groups can also be
        // combined in other modes and limited with allowedVariants, neither of which is read here.
        foreach (var group in type["variantgroups"] ?? new JArray())
        {
            string groupCode = group["code"]!.ToString();
            results = results.SelectMany(r => group["states"]!.Select(state =>
            {
                var variant = new VariantDictionary();
                foreach (var (k, v) in r.Item2)
                {
                    variant[k] = v;
                }
                variant[groupCode] = state.ToString();
                return (r.Item1 + "-" + state, variant);
            })).ToList();
        }
        var skip = type["skipVariants"]?.Select(t => t.ToString()).ToArray() ?? [];
        return results.Where(r => !skip.Any(pattern => WildcardUtil.Match(pattern, r.Item1)));
    }

    static JToken ByType(JObject type, string key, string path)
    {
        if (type[key + "ByType"] is JObject byType)
        {
            foreach (var (pattern, value) in byType)
            {
                if (WildcardUtil.Match(pattern, path))
                {
                    return value;
                }
            }
        }
        return type[key];
    }

    static Cuboidf[] Boxes(JToken token) =>
        token?.Select(b => new Cuboidf(b.Value<float>("x1"), b.Value<float>("y1"), b.Value<float>("z1"), b.Value<float>("x2"), b.Value<float>("y2"), b.Value<float>("z2"))).ToArray();

    public static void Fill(CollectibleObject collectible, JObject type, string domain, string path, VariantDictionary variant)
    {
        collectible.Code = new AssetLocation(domain, path);
        collectible.Class = type["class"]?.ToString();
        collectible.Variant = variant;
        collectible.Attributes = new JsonObject(ByType(type, "attributes", path));
        collectible.MaxStackSize = ByType(type, "maxstacksize", path)?.Value<int>() ?? (collectible is Block ? 1 : 64);
        collectible.Durability = ByType(type, "durability", path)?.Value<int>() ?? 0;
        collectible.ToolTier = type["tooltier"]?.Value<int>() ?? 0;
        if (ByType(type, "textures", path) is JObject textures)
        {
            collectible.Textures = textures.Properties().ToDictionary(p => p.Name, p => new CompositeTexture { Base = p.Value["base"]?.ToString() });
        }
        if (ByType(type, "shape", path) is JObject shape)
        {
            collectible.Shape = new CompositeShape { Base = shape["base"]?.ToString(), rotateY = shape["rotateY"]?.Value<float>() ?? 0 };
        }
        if (collectible is Block block)
        {
            block.Shape ??= new CompositeShape();
            block.EntityClass = type["entityClass"]?.ToString();
            block.BlockEntityBehaviors = type["entityBehaviors"]?.Select(b => (b["name"]!.ToString(), b["properties"] as JObject)).ToList() ?? [];
            block.SelectionBoxes = Boxes(ByType(type, "selectionBoxes", path)) ?? block.SelectionBoxes;
            block.CollisionBoxes = Boxes(ByType(type, "collisionBoxes", path)) ?? block.CollisionBoxes;
        }
    }

    public static List<CollectibleObject> Load(ICoreAPI api, string folder, string domain, bool blocks)
    {
        var loaded = new List<CollectibleObject>();
        if (!Directory.Exists(folder))
        {
            return loaded;
        }
        foreach (var file in Directory.GetFiles(folder, "*.json", SearchOption.AllDirectories).Order())
        {
            var type = JObject.Parse(File.ReadAllText(file));
            string className = type["class"]?.ToString();
            var classes = blocks ? api.BlockClasses : api.ItemClasses;
            foreach (var (path, variant) in ExpandVariants(type))
            {
                var classType = className != null && classes.TryGetValue(className, out var t) ? t : blocks ? typeof(Block) : typeof(Item);
                var collectible = (CollectibleObject)Activator.CreateInstance(classType, true);
                Fill(collectible, type, domain, path, variant);
                if (collectible is Block block)
                {
                    foreach (var behavior in type["behaviors"] ?? new JArray())
                    {
                        // Behavior names that are not registered are skipped without any message.
                        if (api.BlockBehaviorClasses.TryGetValue(behavior["name"]!.ToString(), out var behaviorType))
                        {
                            var instance = (BlockBehavior)Activator.CreateInstance(behaviorType, block);
                            instance.Initialize(new JsonObject(behavior["properties"]));
                            block.BlockBehaviors.Add(instance);
                        }
                    }
                }
                loaded.Add(collectible);
            }
        }
        return loaded;
    }
}
