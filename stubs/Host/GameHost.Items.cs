// Stand-in for Vintage Story (the game can't be had here): the held item's idle and render calls, and the player animations the mod's patches declare.
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Vintagestory.Host;

public partial class GameHost
{
    void DeclarePlayerAnimations()
    {
        string folder = Path.Combine(_modFolder, "assets", ModInfo.ModID, "patches");
        // Only add operations that append to the player's client animations are read; the game
        // applies every patch operation to its assets.
        var animations = (Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json") : [])
            .SelectMany(file => JArray.Parse(File.ReadAllText(file)))
            .Where(op => $"{op["op"]} {op["file"]} {op["path"]}" == "add game:entities/humanoid/player.json /client/animations/-")
            .Select(op => op["value"].ToObject<AnimationMetaData>())
            .ToList();
        foreach (var player in new IPlayer[] { ServerPlayer, ClientPlayer })
        {
            animations.ForEach(animation => player.Entity.AnimManager.AnimationsByMetaCode[animation.Code] = animation);
        }
    }

    public void IdleHeldItem()
    {
        foreach (var player in new IPlayer[] { ClientPlayer, ServerPlayer })
        {
            var slot = player.InventoryManager.ActiveHotbarSlot;
            slot.Itemstack?.Collectible.OnHeldIdle(slot, player.Entity);
        }
    }

    public ItemRenderInfo RenderHeldItem()
    {
        var info = new ItemRenderInfo();
        var stack = ClientPlayer.InventoryManager.ActiveHotbarSlot.Itemstack;
        stack?.Collectible.OnBeforeRender(ClientApi, stack, EnumItemRenderTarget.HandTp, ref info);
        return info;
    }
}
