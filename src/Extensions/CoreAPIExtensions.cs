/*
 * Adds side checks to ICoreAPI: two methods report whether the code runs on the server or the
 * client, and two guards throw AccessViolationException when a call happens on the wrong side.
 */
using System;
using Vintagestory.API.Common;

namespace Coinage.Extensions;

internal static class CoreAPIExtensions
{
    public static bool IsServerSide(this ICoreAPI api)
    {
        return api.Side == EnumAppSide.Server;
    }    
    
    public static bool IsClientSide(this ICoreAPI api)
    {
        return api.Side == EnumAppSide.Client;
    }

    public static void RequireServer(this ICoreAPI api)
    {
        // Any side that is not Server throws here.
        if (!api.IsServerSide())
        {
            throw new AccessViolationException("must only be used on server");
        }
    }

    public static void RequireClient(this ICoreAPI api)
    {
        // Only the server side throws, so any side that is not Server passes.
        if (api.IsServerSide())
        {
            throw new AccessViolationException("must only be used on client");
        }
    }
    
}
