/*
 * Metal disc base that drops the temperature attribute below 25 °C and plays a coin animation
 * while the holder sneaks. Interacting or dropping schedules a check 500 ms later, which stops the
 * animation unless the active hand or hotbar slot still holds a coin.
 */
using Coinage.Items;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Coinage.Items;

internal abstract class ItemShapableMetalDisc : ItemShapable
{
    private const byte RoomTempCelcius = 25;

    public ItemShapableMetalDisc(string name)
        : base(name) { }

    public override void SetTemperature(
        IWorldAccessor world,
        ItemStack itemstack,
        float temperature,
        bool delayCooldown = true
    )
    {
        // For example, setting 20 removes the attribute instead of storing it, while 25 or more
        // goes to the base.
        if (temperature < RoomTempCelcius)
        {
            itemstack.Attributes.RemoveAttribute("temperature");
            return;
        }

        base.SetTemperature(world, itemstack, temperature, delayCooldown);
    }
    
    public override void OnHeldIdle(ItemSlot slot, EntityAgent byEntity)
    {
        // This runs on each idle tick, so the start and stop helpers check the animation state
        // first and do nothing when it already matches.
        if (byEntity.Controls.Sneak)
        {
            StartCoinAnimation(byEntity);
        }
        else
        {
            StopCoinAnimation(byEntity);
        }
        base.OnHeldIdle(slot, byEntity);
    }
    
    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
    {
        // needed or the animation will auto stop after inspecting
        api.Event.RegisterCallback((dt) =>
        {
            // Only an ItemCoin in the active hand keeps the animation running; any other item or
            // an empty hand stops it.
            if (byEntity.ActiveHandItemSlot?.Itemstack?.Collectible is not ItemCoin)
                StopCoinAnimation(byEntity);

        }, 500);
        
        base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
    }
    
    public override void OnHeldDropped(IWorldAccessor world, IPlayer byPlayer, ItemSlot slot, int quantity, ref EnumHandling handling)
    {
        api.Event.RegisterCallback((dt) =>
        {
            // The dropping player's active hotbar slot is checked with the same coin-only rule.
            if (byPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible is not ItemCoin)
                StopCoinAnimation(byPlayer.Entity);

        }, 500);
        
        base.OnHeldDropped(world, byPlayer, slot, quantity, ref handling);
    }
    
    private static void StartCoinAnimation(EntityAgent entity)
    {
        if (!entity.AnimManager.IsAnimationActive(Constants.CoinAnimationName))
            entity.AnimManager.StartAnimation(Constants.CoinAnimationName);
    }

    private static void StopCoinAnimation(EntityAgent entity)
    {
        if (entity.AnimManager.IsAnimationActive(Constants.CoinAnimationName))
            entity.AnimManager.StopAnimation(Constants.CoinAnimationName);
    }
}
