/*
 * Writes to the mod's logger through CoinageModSystem.StaticSelf; messages are dropped while that
 * is null.
 */
namespace Coinage;

internal static class Logger
{
    public static void Notification(string message)
    {
        // The message is passed as the {0} argument, so braces in it print as written.
        CoinageModSystem.StaticSelf?.Mod.Logger.Notification("{0}", message);
    }

    public static void Error(string message)
    {
        CoinageModSystem.StaticSelf?.Mod.Logger.Error("{0}", message);
    }

    public static void Error(Exception exception)
    {
        CoinageModSystem.StaticSelf?.Mod.Logger.Error(exception);
    }
}
