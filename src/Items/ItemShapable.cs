using System;
using System.Collections.Generic;
using System.Linq;
using Coinage.Classes;
using Coinage.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.API.Client;

namespace Coinage.Items;

/// <summary>
/// Base for items drawn from generated meshes. On the client, each render looks up a mesh reference
/// under the subclass's GetMeshCacheKey. On a miss it generates the mesh, uploads it and stores the
/// reference in the shared cache system. The display GenMesh used for containers builds a texture
/// source from the item's textures and returns a clone of the mesh that subclasses build in the
/// abstract overload.
/// </summary>
internal abstract class ItemShapable : Item, IContainedMeshSource
{
    private readonly string _name;
    protected ICoreClientAPI? _capi;
    protected CoinageMeshCacheSystem? _meshCacheSystem;
    /// <summary>
    /// One reused slot wraps the stack being rendered, because the key and mesh methods take a
    /// slot; it is overwritten on every render call.
    /// </summary>
    protected readonly DummySlot _dummySlot = new DummySlot();

    public ItemShapable(string name)
    {
        _name = name;
    }

    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);
        // This is null on the server, and the mesh paths dereference it, so they depend on running
        // client-side.
        _capi = api as ICoreClientAPI;
        _meshCacheSystem = api.ModLoader.GetModSystem<CoinageMeshCacheSystem>();
    }

    public override void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target,
        ref ItemRenderInfo renderinfo)
    {
        _dummySlot.Itemstack = itemstack;
        string key = GetMeshCacheKey(_dummySlot);

        if (_meshCacheSystem!.TryGetMeshRef(key, out MultiTextureMeshRef? mesh)) 
        { 
            renderinfo.ModelRef = mesh;
        }
        else
        {
            GenMeshResult result = GenMesh(_dummySlot, capi.ItemTextureAtlas);
            MultiTextureMeshRef meshRef = capi.Render.UploadMultiTextureMesh(result.MeshData);

            renderinfo.ModelRef = meshRef;
            _meshCacheSystem.SetMeshRef(key, meshRef);
        }
        
        base.OnBeforeRender(capi, itemstack, target, ref renderinfo);
    }

    public MeshData GenMesh(
        ItemSlot slot,
        ITextureAtlasAPI targetAtlas,
        BlockPos atBlockPos
    )
    {
        Dictionary<string, AssetLocation> textureAssetLocations = Textures.ToDictionary(
            pair => pair.Key,
            pair => pair.Value.Base
        );

        ContainedTextureSource realTextureSource = new(
            _capi!,
            targetAtlas,
            textureAssetLocations,
            $"For displayed {_name} {Code}"
        );

        // The clone keeps the caller's copy separate from the mesh held in the cache.
        return GenMesh(
                slot,
                targetAtlas,
                realTextureSource
            )
            .MeshData.Clone();
    }

    internal abstract GenMeshResult GenMesh(
        ItemSlot slot,
        ITextureAtlasAPI targetAtlas,
        ITexPositionSource? texPositionSourceOverride = null
    );

    /// <summary>
    /// Subclasses that render must override this, because the base throws.
    /// </summary>
    public virtual string GetMeshCacheKey(ItemSlot slot)
    {
        throw new NotImplementedException();
    }
}
