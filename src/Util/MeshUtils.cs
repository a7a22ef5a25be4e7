/*
 * Client mesh helpers: coin shapes and designs are tesselated with the metal texture from the
 * tesselation metadata, meshes get reflective bits set on every vertex, and sizes get short codes.
 */
using Coinage.Classes.Enums;
using Coinage.Database.Entities;
using Vintagestory.API.Client;

namespace Coinage.Util;

internal static class MeshUtils
{
    public static void TesselateCoinShape(TesselationMetaData meta, CoinShape shape, out MeshData mesh, bool includeRim, bool includeCenter)
    {
        new CoinTesselator(meta, meta.TexSource["metal"]).TesselateCoinShape(shape, out mesh, includeRim, includeCenter);
    }

    public static void TesselateCoinDesign(TesselationMetaData meta, CoinDesign design, out MeshData mesh)
    {
        new CoinTesselator(meta, meta.TexSource["metal"]).TesselateCoinDesign(design, out mesh);
    }

    public static void MakeMeshShiny(this MeshData mesh, EnumReflectiveMode mode)
    {
        int bits = ((int)mode << VertexFlags.ReflectiveBitsPos) & VertexFlags.ReflectiveBitMask;
        for (int i = 0; i < mesh.VerticesCount; i++)
        {
            // Clears each vertex's old reflective bits before setting the new ones; other flag
            // bits are kept, and the mask stops an out-of-range mode from reaching them.
            mesh.Flags[i] = (mesh.Flags[i] & ~VertexFlags.ReflectiveBitMask) | bits;
        }
    }

    public static string AsShortString(this EnumCoinSize size)
    {
        // Any value other than Small or Medium gives "lg".
        return size switch
        {
            EnumCoinSize.Small => "sm",
            EnumCoinSize.Medium => "md",
            _ => "lg"
        };
    }
}
