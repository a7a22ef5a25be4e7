/*
 * Pairs generated mesh data with a flag marking it as custom.
 */
using Vintagestory.API.Client;

namespace Coinage.Classes;

struct GenMeshResult
{
    public MeshData MeshData;
    public bool IsCustomMesh;
}
