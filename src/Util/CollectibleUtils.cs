using System;
using Coinage.Database.Entities;
using Coinage.Items;
using Vintagestory.API.Common;

namespace Coinage.Util;

/// <summary>
/// Coin shape and design ids live in the item stack attributes. Lookups go through
/// CoinageModSystem.StaticSelf and may return null before the data arrives.
/// </summary>
static class CollectibleUtils {
    // ReSharper disable once InconsistentNaming
    public const string CoinDesignAttributeKey = "coinType";

    // ReSharper disable once InconsistentNaming
    public const string CoinShapeAttributeKey = "coinShape";

    /// <summary>
    /// Retrieves the unique identifier of a coin type from the specified item stack, if available.
    /// </summary>
    /// <param name="itemStack">The item stack containing a coin type identifier in its attributes.</param>
    /// <returns>The unique identifier of the coin type if it is present in the attributes; otherwise, null.</returns>
    public static long? GetCoinDesignId(this ItemStack itemStack) =>
        itemStack.Attributes.TryGetLong(CoinDesignAttributeKey);

    /// <summary>
    /// Retrieves the coin type associated with the specified unique identifier.
    /// </summary>
    /// <param name="coinTypeId">The unique identifier of the coin type to retrieve.</param>
    /// <returns>The coin type corresponding to the provided unique identifier, if found; otherwise, null.</returns>
    public static CoinDesign GetCoinDesign(long coinTypeId) => CoinageModSystem.StaticSelf.GetCoinDesign(coinTypeId);

    /// <summary>
    /// Retrieves the coin type associated with the specified item stack, if available.
    /// </summary>
    /// <param name="itemStack">The item stack containing information about a coin type in its attributes.</param>
    /// <returns>The coin type if the attribute is present and valid; otherwise, null.</returns>
    public static CoinDesign GetCoinDesign(this ItemStack itemStack) {
        var id = GetCoinDesignId(itemStack);
        // This returns null when the attribute is absent. Otherwise it returns whatever the lookup
        // gives, which may also be null.
        return id is not null ? GetCoinDesign(id.Value) : null;
    }

    /// <summary>
    /// Retrieves the unique identifier of a coin shape from the specified item stack, if available.
    /// </summary>
    /// <param name="itemStack">The item stack containing a coin shape identifier in its attributes.</param>
    /// <returns>The unique identifier of the coin shape if it is present in the attributes; otherwise, null.</returns>
    public static long? GetCoinShapeId(this ItemStack itemStack) =>
        itemStack.Attributes.TryGetLong(CoinShapeAttributeKey);

    /// <summary>
    /// Retrieves the coin shape associated with the specified unique identifier.
    /// </summary>
    /// <param name="coinShapeId">The unique identifier of the coin shape to retrieve.</param>
    /// <returns>The coin shape corresponding to the provided unique identifier, if found; otherwise, null.</returns>
    public static CoinShape GetCoinShape(long coinShapeId) => CoinageModSystem.StaticSelf.GetCoinShape(coinShapeId);

    /// <summary>
    /// Retrieves the coin shape associated with the specified item stack, if available.
    /// </summary>
    /// <param name="itemStack">The item stack containing information about a coin shape in its attributes.</param>
    /// <returns>The coin shape if the attribute is present and valid; otherwise, null.</returns>
    public static CoinShape GetCoinShape(this ItemStack itemStack) {
        var id = GetCoinShapeId(itemStack);
        return id is not null ? GetCoinShape(id.Value) : null;
    }

    /// <summary>
    /// Sets the coin shape identifier in the attributes of the specified item stack.
    /// </summary>
    /// <param name="itemStack">The item stack to update with the coin shape identifier.</param>
    /// <param name="id">The unique identifier to set for the coin shape.</param>
    public static void SetCoinShapeId(ItemStack itemStack, long id) {
        itemStack.Attributes.SetLong(CoinShapeAttributeKey, id);
    }

    /// <summary>
    /// Waits until the coin shape is loaded or executes a callback if already loaded.
    /// </summary>
    /// <param name="itemStack">The item stack containing the coin shape identifier.</param>
    /// <param name="onLoaded">The callback to invoke when the coin shape is loaded.</param>
    /// <param name="onlyIfNotLoadedYet">Specifies whether to only invoke the callback if the shape is not yet loaded.</param>
    /// <returns>True if the coin shape is not immediately loaded and a callback is registered; otherwise, false.</returns>
    public static bool WaitUntilShapeLoaded(ItemStack itemStack, Action onLoaded, bool onlyIfNotLoadedYet = false) {
        CoinShape shape = GetCoinShape(itemStack);
        // When onlyIfNotLoadedYet is set and the shape is already present, nothing is called at
        // all.
        if (shape is null) CoinageModSystem.StaticSelf.OnCoinShapeLoaded += OnShapeLoaded;
        else if (!onlyIfNotLoadedYet) onLoaded();

        return shape is null;

        void OnShapeLoaded(CoinShape coinShape) {
            // The id is re-read from the stack when the event fires. The handler stays subscribed
            // until a shape with a matching id arrives.
            if (itemStack is null || coinShape.Id != GetCoinShapeId(itemStack)) return;

            CoinageModSystem.StaticSelf.OnCoinShapeLoaded -= OnShapeLoaded;
            onLoaded();
        }
    }

    /// <summary>
    /// Waits until both the coin shape and design are loaded or executes a callback if already loaded.
    /// </summary>
    /// <param name="itemStack">The item stack containing the coin shape and design identifier.</param>
    /// <param name="onLoaded">The callback to invoke when both the coin shape and design are loaded.</param>
    /// <param name="onlyIfNotLoadedYet">Specifies whether to only invoke the callback if neither is loaded yet.</param>
    /// <returns>True if the coin shape or design (for coins) is not immediately loaded and a callback is registered; otherwise, false.</returns>
    public static bool WaitUntilShapeAndDesignLoaded(this ItemStack itemStack, Action onLoaded,
            bool onlyIfNotLoadedYet = false) {
        CoinDesign coinDesign = GetCoinDesign(itemStack);
        CoinShape coinShape = GetCoinShape(itemStack);

        bool designLoaded = false;
        bool shapeLoaded = false;

        if (coinShape is null) CoinageModSystem.StaticSelf.OnCoinShapeLoaded += OnShapeLoaded;
        else shapeLoaded = true;

        // Only ItemCoin waits for a design. Every other collectible counts the design as loaded.
        if (coinDesign is null && itemStack.Collectible is ItemCoin)
            CoinageModSystem.StaticSelf.OnCoinDesignLoaded += OnDesignLoaded;
        else designLoaded = true;

        // With the shape present and no design, only a planchet gets the immediate callback. Any
        // other non-coin gets neither a callback nor a handler.
        if (shapeLoaded && (coinDesign is not null || (itemStack.Collectible is ItemPlanchet))) {
            if (!onlyIfNotLoadedYet) onLoaded();
        }

        // This is true exactly when at least one handler was registered above.
        return (coinDesign is null && itemStack.Collectible is ItemCoin) || coinShape is null;

        // The two handlers share the captured flags. Whichever arrives second runs onLoaded, so it
        // fires once after both are loaded.
        void OnDesignLoaded(CoinDesign coinType) {
            if (itemStack is null || coinType.Id != GetCoinDesignId(itemStack)) return;

            CoinageModSystem.StaticSelf.OnCoinDesignLoaded -= OnDesignLoaded;
            designLoaded = true;
            if (shapeLoaded) onLoaded();
        }

        void OnShapeLoaded(CoinShape coinShape) {
            // Each handler unsubscribes itself only after a matching id, so events for other
            // shapes leave it attached.
            if (itemStack is null || coinShape.Id != GetCoinShapeId(itemStack)) return;

            CoinageModSystem.StaticSelf.OnCoinShapeLoaded -= OnShapeLoaded;
            shapeLoaded = true;
            if (designLoaded) onLoaded();
        }
    }
}
