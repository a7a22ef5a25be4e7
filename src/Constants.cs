/*
 * Holds shared identifiers, storage paths, label colors and the coin grid size; the network,
 * config and storage names are built by joining the base domain with a suffix or separator.
 */
using System.IO;

namespace Coinage;

internal static class Constants {
    public const string ModDomain = "coinage";
    public const string ModName = "Coinage";
    public const string ModNetwork = ModDomain + "_network";
    public const string ConfigFileName = ModDomain + ".json";
    public static readonly string DataStoragePath = $"ModData{Path.DirectorySeparatorChar}{ModDomain}";

    public const string CoinAnimationName = "admirecoin";

    public const short GridSquaresMax = 16;
    /// <summary>
    /// A grid of 16 squares has 17 corner points per axis, so point indices run 0 to 16.
    /// </summary>
    public const short GridPointsMax = GridSquaresMax + 1;

    public const string LabelColorShapedBy = "#ca70e0";
    public const string LabelColorDesignedBy = "#d48b0d";
    public const string LabelColorID = "#aaaaaa";
}
