/*
 * Client-only cache of mesh data and uploaded multi-texture mesh references, each keyed by string
 * in a concurrent dictionary so lookups and inserts from several threads do not conflict.
 * StaticSelf exposes the instance once the client side starts and is cleared on dispose, when
 * every cached mesh and reference is disposed and both maps are emptied.
 */
using System;
using System.Collections.Concurrent;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Coinage.Systems;

internal class CoinageMeshCacheSystem : ModSystem
{
  public static CoinageMeshCacheSystem StaticSelf;

  private readonly ConcurrentDictionary<string, MeshData> _meshes = new();
  private readonly ConcurrentDictionary<
    string,
    MultiTextureMeshRef
  > _meshRefs = new();

  public override bool ShouldLoad(EnumAppSide forSide) =>
    forSide == EnumAppSide.Client;

  public override void StartClientSide(ICoreClientAPI api)
  {
    base.StartClientSide(api);
    StaticSelf = this;
  }

  public bool TryGetMesh(string key, out MeshData mesh) =>
    _meshes.TryGetValue(key, out mesh);

  public bool TryGetMeshRef(string key, out MultiTextureMeshRef meshRef) =>
    _meshRefs.TryGetValue(key, out meshRef);

  /// <summary>
  /// Under contention GetOrAdd can invoke creator more than once, keeping only one result.
  /// </summary>
  public MeshData GetOrCreateMesh(string key, Func<string, MeshData> creator) =>
    _meshes.GetOrAdd(key, creator);

  public MultiTextureMeshRef GetOrCreateMeshRef(
    string key,
    Func<string, MultiTextureMeshRef> creator
  ) => _meshRefs.GetOrAdd(key, creator);

  /// <summary>
  /// Replaces any existing entry without disposing the old mesh.
  /// </summary>
  public void SetMesh(string key, MeshData mesh) =>
    _meshes.AddOrUpdate(key, mesh, (k, v) => mesh);

  public void SetMeshRef(string key, MultiTextureMeshRef meshRef) =>
    _meshRefs.AddOrUpdate(key, meshRef, (k, v) => meshRef);

  /// <summary>
  /// Removes only the MeshData entry without disposing it; the mesh reference map is not touched.
  /// </summary>
  public bool ReleaseMesh(string key) => _meshes.TryRemove(key, out _);

  public override void Dispose()
  {
    base.Dispose();
    StaticSelf = null;

    foreach (var mesh in _meshes.Values)
      mesh.Dispose();
    foreach (var meshRef in _meshRefs.Values)
      meshRef.Dispose();

    _meshes.Clear();
    _meshRefs.Clear();
  }
}
