/*
 * Turns coin shapes (2D outlines) and coin designs (16×16 cell bitmaps) into render meshes laid
 * out on a 16-unit grid. Both public methods fill a private builder with triangles, then
 * BuildMeshDataFromVertices converts it into MeshData, scaling positions down by 16 and mapping
 * 0–16 texture coordinates into the atlas rectangle given at construction. Shapes become a side
 * wall around the outline plus triangulated front and back caps, optionally with a raised ring rim
 * around an inset outline. Designs become boxes, one per greedily merged rectangle of set cells.
 * Every triangle gets its own three vertices; none are shared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Coinage.Database;
using Coinage.Database.Entities;
using Coinage.Extensions;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Coinage.Util;

/// <summary>
/// Provides methods and utilities for tesselating coin shapes and designs into 3D meshes.
/// The <see cref="CoinTesselator"/> class is primarily used for generating geometric
/// representations of coins, allowing for customizable rendering.
/// </summary>
class CoinTesselator {
    /// <summary>
    /// Supplies the glow level added into each vertex's flags and the climate and season color map
    /// ids.
    /// </summary>
    private readonly TesselationMetaData _meta;
    /// <summary>
    /// Atlas rectangle into which the 0–16 texture coordinates are scaled.
    /// </summary>
    private readonly TextureAtlasPosition _texPos;
    /// <summary>
    /// Written as the render pass of every vertex when the mesh has a render-pass array.
    /// </summary>
    private readonly short _renderPass;
    /// <summary>
    /// Null metadata or atlas position throws here, so mesh building can use both without checks.
    /// </summary>
    public CoinTesselator(TesselationMetaData meta, TextureAtlasPosition texPos, short renderPass = (short)EnumChunkRenderPass.BlendNoCull) {
        _meta = meta ?? throw new ArgumentNullException(nameof(meta));
        _texPos = texPos ?? throw new ArgumentNullException(nameof(texPos));
        _renderPass = renderPass;
    }

    /// <summary>
    /// With includeRim the plain wall is replaced by a thicker ring around an inset outline, and
    /// the center cap shrinks to that inset; with includeCenter false no center cap is built, so
    /// rim-only leaves just the ring.
    /// </summary>
    public void TesselateCoinShape(CoinShape shape, out MeshData mesh, bool includeRim = false, bool includeCenter = true) {
        ArgumentNullException.ThrowIfNull(shape);

        var builder = new MeshDataBuilder();
        GenerateCoinShapeGeometry(builder, shape, includeRim, includeCenter);
        BuildMeshDataFromVertices(builder, out mesh);
    }

    public void TesselateCoinDesign(CoinDesign design, out MeshData mesh) {
        ArgumentNullException.ThrowIfNull(design);

        var builder = new MeshDataBuilder();
        GenerateCoinDesignGeometry(builder, design);
        BuildMeshDataFromVertices(builder, out mesh);
    }

    private static void GenerateCoinShapeGeometry(MeshDataBuilder builder, CoinShape shape, bool includeRim, bool includeCenter) {
        // Removing collinear points leaves one wall quad per straight edge instead of several.
        var trimmedPoints = GeometryUtils.RemoveCollinearPointsFromPolygon(shape.ShapePoints);
        var points = trimmedPoints.Select(p => new FastVec2f(p.X, p.Y)).ToArray();

        // The center outline gets its own clockwise copy; in the rim case it is later replaced by
        // the inset ring.
        var centerPoints = (FastVec2f[])points.Clone();
        if (!GeometryUtils.IsClockwise(centerPoints)) Array.Reverse(centerPoints);

        int count = trimmedPoints.Length;
        // Wall normals below are (edge.Y, -edge.X), so the side they face depends on winding;
        // forcing one winding puts every wall normal on the same side of the outline.
        if(!GeometryUtils.IsClockwise(points)) {
            Array.Reverse(trimmedPoints);
            Array.Reverse(points);
        }

        // The wall texture strip runs from v = 7 (relief) to v = 8 (top), i.e. 7/16 to 8/16 of the
        // atlas height after scaling.
        float relief = 7.0f;
        float top    = relief + 1;

        var forward  = new FastVec3f(0, 0,  1);
        var backward = new FastVec3f(0, 0, -1);

        // edge texture in atlas:
        int wh = 2;
        // whf = (14 - 2) / 16 = 0.75, and cap UVs are p * 0.75 + 2, so outline coordinates 0..16
        // sample texture 2..14; e.g. x = 16 gives 14, x = 0 gives 2.
        float whf = (float)(14 - wh) / 16f;

        // Plain wall: a single band from z = 0 to z = 1, the same thickness as the center cap.
        if (!includeRim) {
            for (int i = 0; i < count; i++) {
                var curr = points[i];
                var next = points[(i + 1) % count];
                var edge = next - curr;
                var normal = GeometryUtils.Normalize(new FastVec3f(edge.Y, -edge.X, 0));

                var v0 = new FastVec3f(curr.X, curr.Y, 0);
                var v1 = new FastVec3f(next.X, next.Y, 0);
                var v2 = new FastVec3f(next.X, next.Y, 1);
                var v3 = new FastVec3f(curr.X, curr.Y, 1);

                // u runs from 2 to the edge length; an edge of length 4 samples u 2..4, i.e.
                // 2/16..4/16 of the atlas width.
                float u1 = wh, u2 = GeometryUtils.Distance(curr, next), 
                    v1_ = relief, v2_ = top;

                // AddQuad splits this into triangles (v0, v1, v2) and (v0, v2, v3).
                builder.AddQuad(
                    new MeshVertex(v0, new FastVec2f(u1, v1_), normal),
                    new MeshVertex(v1, new FastVec2f(u2, v1_), normal),
                    new MeshVertex(v2, new FastVec2f(u2, v2_), normal),
                    new MeshVertex(v3, new FastVec2f(u1, v2_), normal)
                );
            }
        } else {
            var outerPoints = points;
            // The inner ring is the outline offset by -0.5 and then reversed, so it winds opposite
            // to the outer ring when both are passed to the triangulator together.
            var innerPoints = GeometryUtils.Offset(points, -0.5f);
            Array.Reverse(innerPoints);

            // The center cap then fills only the inset ring instead of the full outline.
            centerPoints = innerPoints;

            // The rim spans z -0.3 to 1.3, sticking out 0.3 beyond each side of the center cap (z
            // 0 to 1).
            float frontZ = -0.3f;
            float backZ  = 1.30f;

            // The wall texture strip widens by 0.3 at each end to v 6.7..8.3, so its 1.6-unit span
            // matches the rim wall's 1.6-unit height.
            relief -= 0.3f;
            top    += 0.3f;

            // outer cylinder wall
            for(int i = 0; i < outerPoints.Length; i++) {
                var a0 = outerPoints[i];
                var a1 = outerPoints[(i + 1) % outerPoints.Length];
                var aEdge = a1 - a0;
                var aNormal = GeometryUtils.Normalize(new FastVec3f(aEdge.Y, -aEdge.X, 0));

                var a_v0 = new FastVec3f(a0.X, a0.Y, frontZ);
                var a_v1 = new FastVec3f(a1.X, a1.Y, frontZ);
                var a_v2 = new FastVec3f(a1.X, a1.Y, backZ);
                var a_v3 = new FastVec3f(a0.X, a0.Y, backZ);

                float au1 = wh, au2 = GeometryUtils.Distance(a0, a1),
                    av1 = relief, av2 = top;

                builder.AddQuad(
                    new MeshVertex(a_v0, new FastVec2f(au1, av1), aNormal),
                    new MeshVertex(a_v1, new FastVec2f(au2, av1), aNormal),
                    new MeshVertex(a_v2, new FastVec2f(au2, av2), aNormal),
                    new MeshVertex(a_v3, new FastVec2f(au1, av2), aNormal)
                );
            }

            // inner cylinder wall
            for (int i = 0; i < innerPoints.Length; i++) {
                var c0 = innerPoints[i];
                var c1 = innerPoints[(i + 1) % innerPoints.Length];
                var cEdge = c1 - c0;
                // This normal is negated relative to the outer wall because innerPoints was
                // reversed; the two flips cancel, so each normal lies on the same side of the
                // inset ring as outer normals do of the outline.
                var cNormal = GeometryUtils.Normalize(new FastVec3f(-cEdge.Y, cEdge.X, 0));

                var i_v0 = new FastVec3f(c0.X, c0.Y, frontZ);
                var i_v1 = new FastVec3f(c1.X, c1.Y, frontZ);
                var i_v2 = new FastVec3f(c1.X, c1.Y, backZ);
                var i_v3 = new FastVec3f(c0.X, c0.Y, backZ);

                float iu1 = wh, iu2 = GeometryUtils.Distance(c0, c1), 
                    iv1 = relief, iv2 = top;
                
                builder.AddQuad(
                    new MeshVertex(i_v0, new FastVec2f(iu1, iv1), cNormal),
                    new MeshVertex(i_v1, new FastVec2f(iu2, iv1), cNormal),
                    new MeshVertex(i_v2, new FastVec2f(iu2, iv2), cNormal),
                    new MeshVertex(i_v3, new FastVec2f(iu1, iv2), cNormal)
                );
            }

            // front and back faces
            var tris = GeometryUtils.Triangulate([outerPoints, innerPoints], $"{shape.Name}-rim");
            // The front cap at frontZ uses the backward normal and the back cap at backZ the
            // forward one; the back triangle lists p0, p2, p1 so the two caps wind in opposite
            // directions.
            foreach (var (p0, p1, p2) in tris) {
                var f0 = new FastVec3f(p0.X, p0.Y, frontZ);
                var f1 = new FastVec3f(p1.X, p1.Y, frontZ);
                var f2 = new FastVec3f(p2.X, p2.Y, frontZ);

                var r0 = new FastVec3f(p0.X, p0.Y, backZ);
                var r1 = new FastVec3f(p1.X, p1.Y, backZ);
                var r2 = new FastVec3f(p2.X, p2.Y, backZ);

                // Rim caps use the same 0.75 scale and +2 offset as the center cap, so their
                // texture lines up across the boundary.
                var t0 = new FastVec2f((p0.X * whf) + wh, (p0.Y * whf) + wh);
                var t1 = new FastVec2f((p1.X * whf) + wh, (p1.Y * whf) + wh);
                var t2 = new FastVec2f((p2.X * whf) + wh, (p2.Y * whf) + wh);

                builder.AddFace(
                    new MeshVertex(f0, t0, backward),
                    new MeshVertex(f1, t1, backward),
                    new MeshVertex(f2, t2, backward)
                );

                builder.AddFace(
                    new MeshVertex(r0, t0, forward),
                    new MeshVertex(r2, t2, forward),
                    new MeshVertex(r1, t1, forward)
                );
            }
        }

        // Without the center, only the wall or rim is emitted.
        if (!includeCenter) return;

        // front and back faces
        var triC = GeometryUtils.Triangulate([centerPoints], shape.Name);
        // The center cap sits at z 0 (front) and z 1 (back), inside the rim's -0.3..1.3 when a rim
        // exists.
        foreach (var (p0, p1, p2) in triC) {
            var f0 = new FastVec3f(p0.X, p0.Y, 0);
            var f1 = new FastVec3f(p1.X, p1.Y, 0);
            var f2 = new FastVec3f(p2.X, p2.Y, 0);

            var r0 = new FastVec3f(p0.X, p0.Y, 1);
            var r1 = new FastVec3f(p1.X, p1.Y, 1);
            var r2 = new FastVec3f(p2.X, p2.Y, 1);

            // Same mapping as the rim caps; the middle point (8, 8) samples texture (8, 8), since
            // 8 * 0.75 + 2 = 8.
            var t0 = new FastVec2f((p0.X * whf) + wh, (p0.Y * whf) + wh);
            var t1 = new FastVec2f((p1.X * whf) + wh, (p1.Y * whf) + wh);
            var t2 = new FastVec2f((p2.X * whf) + wh, (p2.Y * whf) + wh);

            builder.AddFace(
                new MeshVertex(f0, t0, backward),
                new MeshVertex(f1, t1, backward),
                new MeshVertex(f2, t2, backward)
            );

            // Vertex order p0, p2, p1 reverses the winding relative to the front triangle.
            builder.AddFace(
                new MeshVertex(r0, t0, forward),
                new MeshVertex(r2, t2, forward),
                new MeshVertex(r1, t1, forward)
            );
        }
    }

    private static void GenerateCoinDesignGeometry(MeshDataBuilder builder, CoinDesign design) {
        // A null design or null voxel map leaves the builder empty, giving a mesh with no
        // vertices.
        var voxelMap = design?.VoxelMap;
        if (voxelMap is null) return;

        // Entry i is the normal for face case i of the switch below.
        var axes = new FastVec3f[] {
            new(0, 0, -1), new( 1, 0,  0), new(0, 0, 1),
            new(-1, 0,  0), new(0, 1,  0), new(0, -1, 0)
        };

        // Cells already covered by a box, so each set cell ends up in exactly one box.
        var visited = new HashSet<(int, int)>(); 

        for (int y = 0; y < Constants.GridSquaresMax; y++) {
            for (int x = 0; x < Constants.GridSquaresMax; x++) {
                if (visited.Contains((x, y)) || !voxelMap.HasBitSet(x, y)) continue;

                visited.Add((x, y));

                // The box is half-open: [fromX, toX) by [fromY, toY), starting as the single cell
                // (x, y).
                int fromX = x, fromY = y;
                int toX   = x + 1, toY = y + 1;

                var growing = true;
                // Greedy growth alternately adds one column on the right and one row below while
                // the whole new strip is set and unvisited, stopping when neither grows. Example:
                // cells (0,0), (1,0), (0,1), (1,1) set and (2,0) unset: column x=1 grows toX to 2,
                // row y=1 grows toY to 2, then both fail, giving one 2×2 box.
                while (growing) {
                    growing = false;

                    // The toX bound is checked first, so HasBitSet is never asked about column 16.
                    if (toX < Constants.GridSquaresMax &&
                            Enumerable.Range(fromY, toY - fromY)
                                .All(y => voxelMap.HasBitSet(toX, y) && !visited.Contains((toX, y)))) {
                        for (int yy = fromY; yy < toY; yy++) visited.Add((toX, yy));

                        toX++;
                        growing = true;
                    }
 
                    if (toY < Constants.GridSquaresMax &&
                            Enumerable.Range(fromX, toX - fromX)
                                .All(x => voxelMap.HasBitSet(x, toY) && !visited.Contains((x, toY)))) {
                        for (int xx = fromX; xx < toX; xx++) visited.Add((xx, toY));

                        toY++;
                        growing = true;
                    }
                }

                // Grid y becomes mesh Y, and the box depth -0.25..1.25 becomes mesh Z, 0.25 beyond
                // each side of the center cap.
                var x0 = fromX;     var x1 = toX;     var z0 = fromY;   var z1 = toY;
                float y0 = -0.25f, y1 =  1.25f;

                // Texture coordinates are clamped to 3..13; a box spanning 0..16 samples 3..13,
                // while a box spanning 5..7 samples 5..7.
                var u1 = Math.Clamp(fromX, 3, 13);
                var v1 = Math.Clamp(fromY, 3, 13);
                var u2 = Math.Clamp(toX, 3, 13);
                var v2 = Math.Clamp(toY, 3, 13);

                // Each box gets all six faces, two triangles each, including faces touching
                // neighbouring boxes.
                for (int i = 0; i < 6; i++) {
                    var axis = axes[i];

                    FastVec3f v0, v1_, v2_, v3;
                    switch (i) {
                        case 0: // -Z (front)
                            v0 = new(x0, z0, y0); v1_ = new(x1, z0, y0);
                            v2_ = new(x1, z1, y0); v3 = new(x0, z1, y0);
                            break;

                        case 1: // +X (right)
                            v0 = new(x1, z0, y0); v1_ = new(x1, z0, y1);
                            v2_ = new(x1, z1, y1); v3 = new(x1, z1, y0);
                            break;

                        case 2: // +Z (back)
                            v0 = new(x1, z0, y1); v1_ = new(x0, z0, y1);
                            v2_ = new(x0, z1, y1); v3 = new(x1, z1, y1);
                            break;

                        case 3: // -X (left)
                            v0 = new(x0, z0, y1); v1_ = new(x0, z0, y0);
                            v2_ = new(x0, z1, y0); v3 = new(x0, z1, y1);
                            break;

                        case 4: // +Y (top)
                            v0 = new(x0, z1, y0); v1_ = new(x1, z1, y0);
                            v2_ = new(x1, z1, y1); v3 = new(x0, z1, y1);
                            break;

                        case 5: // -Y (bottom)
                            v0 = new(x0, z0, y1); v1_ = new(x1, z0, y1);
                            v2_ = new(x1, z0, y0); v3 = new(x0, z0, y0);
                            break;

                        default: throw new Exception("Invalid cube face");
                    }

                    // All six faces reuse the same texture rectangle.
                    var tu1 = new FastVec2f(u1, v1);
                    var tu2 = new FastVec2f(u2, v1);
                    var tu3 = new FastVec2f(u2, v2);
                    var tu4 = new FastVec2f(u1, v2);

                    builder.AddQuad(new MeshVertex(v0, tu1, axis), new MeshVertex(v1_, tu2, axis),
                                    new MeshVertex(v2_, tu3, axis), new MeshVertex(v3, tu4, axis));
                }
            }
        }
    }

    private void BuildMeshDataFromVertices(MeshDataBuilder builder, out MeshData mesh) {
        int vertexCount = builder.Vertices.Count;
        // Each face owns three unique vertices, so vertexCount equals indexCount here.
        int indexCount = builder.Faces.Count * 3;
        
        mesh = new MeshData(vertexCount, indexCount, false, true, true, true)
            .WithColorMaps()
            .WithRenderpasses();

        mesh.IndicesPerFace = 3;
        mesh.VerticesPerFace = 3;

        // Atlas rectangle size used to scale the 0–16 texture coordinates.
        float texWidth = _texPos.x2 - _texPos.x1;
        float texHeight = _texPos.y2 - _texPos.y1;
        
        int index = 0;
        foreach (var vertex in builder.Vertices) {
            // Dividing by 16 maps grid units to block units; x = 16 becomes 1.0 and z = 1.3
            // becomes 0.08125.
            mesh.xyz[index * 3 + 0] = vertex.Vertex.X / Constants.GridSquaresMax;
            mesh.xyz[index * 3 + 1] = vertex.Vertex.Y / Constants.GridSquaresMax;
            mesh.xyz[index * 3 + 2] = vertex.Vertex.Z / Constants.GridSquaresMax;

            // The packed normal and the metadata glow level are summed into one flags value per
            // vertex.
            int flags = VertexFlags.PackNormal(vertex.Normal.X, vertex.Normal.Y, vertex.Normal.Z)
                      + _meta.GeneralGlowLevel;

            mesh.Flags[index] = flags;

            // A coordinate of 8 lands at x1 + 0.5 * width, the middle of the atlas rectangle.
            mesh.Uv[index * 2 + 0] = _texPos.x1 + (vertex.TexCoord.X / Constants.GridSquaresMax * texWidth);
            mesh.Uv[index * 2 + 1] = _texPos.y1 + (vertex.TexCoord.Y / Constants.GridSquaresMax * texHeight);

            // Every vertex is opaque white.
            mesh.Rgba[index * 4 + 0] = 255;
            mesh.Rgba[index * 4 + 1] = 255;
            mesh.Rgba[index * 4 + 2] = 255;
            mesh.Rgba[index * 4 + 3] = 255;

            mesh.AddXyzFace((byte) EnumAxis.X);
            mesh
                .AddTextureId(_texPos.atlasTextureId);

            // Color map ids and render passes are added only when the mesh allocated those arrays.
            if (mesh.ClimateColorMapIds is not null)
                mesh.AddColorMapIndex(_meta.ClimateColorMapId, _meta.SeasonColorMapId);

            if (mesh.RenderPassesAndExtraBits is not null)
                mesh.AddRenderPass(_renderPass);

            index++;
        }

        // Vertices were appended per face, so these indices run 0, 1, 2, 3, … in order.
        foreach (var (v0, v1, v2) in builder.Faces) {
            mesh.AddIndex(v0);
            mesh.AddIndex(v1);
            mesh.AddIndex(v2);
        }

        // Set after filling so the mesh reports all appended vertices.
        mesh.VerticesCount = vertexCount;
    }

    // ReSharper disable once InconsistentNaming
    private class MeshDataBuilder {
        public List<MeshVertex> Vertices { get; } = [];
        public List<(int V0, int V1, int V2)> Faces { get; } = [];

        public void AddVertex(MeshVertex vertex) => Vertices.Add(vertex);

        /// <summary>
        /// No deduplication: each call appends three new vertices and one face referencing them.
        /// </summary>
        public void AddFace(MeshVertex a, MeshVertex b, MeshVertex c) {
            var indexA = Vertices.Count; Vertices.Add(a);
            var indexB = Vertices.Count; Vertices.Add(b);
            var indexC = Vertices.Count; Vertices.Add(c);

            Faces.Add((indexA, indexB, indexC));
        }

        /// <summary>
        /// A quad becomes triangles (a, b, c) and (a, c, d), sharing the a–c diagonal and costing
        /// six vertices.
        /// </summary>
        public void AddQuad(MeshVertex a, MeshVertex b, MeshVertex c, MeshVertex d) {
            AddFace(a, b, c);
            AddFace(a, c, d);
        }
    }

    /// <summary>
    /// Represents a vertex in a mesh, including its position, texture coordinates, and normal vector.
    /// This structure is used to organize vertex data for rendering purposes.
    /// </summary>
    private readonly struct MeshVertex(FastVec3f vertex, FastVec2f texCoord, FastVec3f normal) {
        /// <summary>
        /// Gets the position of the mesh vertex in 3D space. This value specifies the spatial
        /// coordinates (X, Y, Z) of the vertex within the mesh structure.
        /// </summary>
        public FastVec3f Vertex { get; } = vertex;

        /// <summary>
        /// Gets the texture coordinates of the mesh vertex.
        /// This property indicates the 2D coordinates used to map textures onto the surface of the mesh.
        /// </summary>
        public FastVec2f TexCoord { get; } = texCoord;

        /// <summary>
        /// Gets the normal vector of the mesh vertex.
        /// This property holds the perpendicular direction
        /// relative to the surface at the vertex's 3D position.
        /// It is essential for operations such as shading, lighting, and surface modeling.
        /// </summary>
        public FastVec3f Normal { get; } = normal;
    }
}
