/*
 * Removes selected islands from a skinned mesh by swapping in a trimmed clone. The constructor
 * bakes the current pose and groups vertices into islands with a union-find over shared positions
 * and triangle edges. It measures each island's bounds relative to the chest and asks
 * BackpackRegion which islands to drop, then rebuilds every submesh's triangle list without them.
 * The clone is assigned only if something is removed and at most 35% of the indices go; otherwise
 * the source mesh stays. Refresh re-applies the clone, and Dispose restores the source and
 * destroys the clone.
 */
namespace WarlockMod
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    internal sealed class BackpackMeshCutout : IDisposable
    {
        private readonly SkinnedMeshRenderer skin;
        /// <summary>
        /// Null unless a cut was accepted, which makes Refresh a no-op and reduces Dispose to
        /// clearing the field.
        /// </summary>
        private Mesh filtered;

        internal readonly Mesh Source;

        /// <summary>
        /// Every early return inside the try leaves the renderer on its source mesh, and the
        /// finally block still destroys the temporary baked mesh.
        /// </summary>
        internal BackpackMeshCutout(SkinnedMeshRenderer skin, Transform model, Transform chest)
        {
            this.skin = skin;
            Source = skin.sharedMesh;
            Mesh baked = null;
            try
            {
                if (!Source || !Source.isReadable || !chest)
                {
                    return;
                }

                baked = new Mesh();
                // Baking gives posed vertex positions in the renderer's local space, so bounds
                // reflect the current pose rather than the bind pose.
                skin.BakeMesh(baked);
                int[] root;
                Vector3[] localVertices = baked.vertices;
                var vertexCount = Source.vertexCount;
                // The baked and source vertex indices must line up, because island ids and
                // triangle indices taken from the source are applied to the baked positions.
                if (localVertices.Length != vertexCount)
                {
                    return;
                }

                // Union-find parent array: each vertex starts as its own root.
                root = new int[vertexCount];
                for (var vertex = 0; vertex < vertexCount; vertex += 1)
                {
                    root[vertex] = vertex;
                }

                var topology = new Dictionary<(int, int, int), int>();
                for (var vertex = 0; vertex < vertexCount; vertex += 1)
                {
                    var point = localVertices[vertex];
                    // Positions are rounded to a 0.001 grid, so coincident vertices join one
                    // island even when no triangle links them. For example, x = 0.0004 maps to 0
                    // and x = 0.0006 maps to 1, so near points on either side of a rounding
                    // boundary stay apart.
                    var cell = (Mathf.RoundToInt(point.x * 1000f), Mathf.RoundToInt(point.y * 1000f), Mathf.RoundToInt(point.z * 1000f));
                    if (topology.TryGetValue(cell, out var first))
                    {
                        Union(vertex, first, ref root);
                        continue;
                    }

                    topology.Add(cell, vertex);
                }

                var originalSubmeshes = new List<int[]>();
                var originalTriangleVertices = 0;
                for (var sub = 0; sub < Source.subMeshCount; sub += 1)
                {
                    // A non-triangle submesh aborts the whole cut, because the triangle loops
                    // below read indices three at a time.
                    if (Source.GetTopology(sub) != MeshTopology.Triangles)
                    {
                        return;
                    }

                    var indices = Source.GetTriangles(sub);
                    originalSubmeshes.Add(indices);
                    originalTriangleVertices += indices.Length;
                    for (var triangle = 0; triangle < indices.Length; triangle += 3)
                    {
                        // Joining the first corner with the other two puts all three corners of a
                        // triangle in one island. That is why checking only a triangle's first
                        // index is enough later.
                        Union(indices[triangle], indices[triangle + 1], ref root);
                        Union(indices[triangle], indices[triangle + 2], ref root);
                    }
                }

                var islands = new Dictionary<int, Island>();
                for (var vertex = 0; vertex < vertexCount; vertex += 1)
                {
                    var island = Find(vertex, ref root);
                    if (!islands.TryGetValue(island, out var bounds))
                    {
                        bounds = new Island();
                        islands.Add(island, bounds);
                    }

                    // World-space offset from the chest, turned into the model's axes.
                    // InverseTransformDirection ignores scale, so distances stay in world units.
                    var localToChest = model.InverseTransformDirection(skin.transform.TransformPoint(localVertices[vertex]) - chest.position);
                    bounds.Add(localToChest);
                }

                var candidates = new HashSet<int>();
                foreach (var island in islands)
                {
                    var bounds = island.Value;
                    if (BackpackRegion.IsPack(bounds.count, bounds.min.x, bounds.max.x, bounds.min.y, bounds.max.y, bounds.min.z, bounds.max.z))
                    {
                        candidates.Add(island.Key);
                    }
                }

                var redirected = new List<int[]>();
                var removed = 0;
                foreach (var indices in originalSubmeshes)
                {
                    var retained = new List<int>(indices.Length);
                    for (var index = 0; index < indices.Length; index += 3)
                    {
                        // A triangle is dropped whole if its island is a candidate, and submesh
                        // order is kept so material slots still match.
                        if (candidates.Contains(Find(indices[index], ref root)))
                        {
                            removed += 3;
                            continue;
                        }

                        retained.Add(indices[index]);
                        retained.Add(indices[index + 1]);
                        retained.Add(indices[index + 2]);
                    }

                    redirected.Add(retained.ToArray());
                }

                // Acceptance guard: for a mesh with 3000 triangles (9000 indices), at most 3150
                // indices, or 1050 triangles, may be removed. Cutting nothing or more than that
                // logs every island's bounds for tuning and keeps the source.
                if (removed == 0 || removed > originalTriangleVertices * 0.35f)
                {
                    foreach (var island in islands)
                    {
                        var bounds = island.Value;
                        Debug.Log("WARLOCK PACK ISLAND: id=" + island.Key + ", vertices=" + bounds.count
                            + ", min=" + bounds.min.ToString("F3") + ", max=" + bounds.max.ToString("F3"));
                    }

                    Debug.LogWarning("WARLOCK PACK MESH: no conservative cut accepted; mesh=" + Source.name
                        + ", islands=" + islands.Count + ", candidate triangles=" + (removed / 3)
                        + "/" + (originalTriangleVertices / 3));
                    return;
                }

                // The clone keeps bone weights, bind poses and submesh count, and only its index
                // lists are replaced. Passing false keeps the cloned bounds instead of
                // recalculating them.
                filtered = UnityEngine.Object.Instantiate(Source);
                filtered.name = "Warlock_Trimmed_" + Source.name;
                for (var index = 0; index < redirected.Count; index += 1)
                {
                    filtered.SetTriangles(redirected[index], index, false);
                }
                skin.sharedMesh = filtered;
                Debug.Log("WARLOCK PACK MESH: private mesh clone removed " + (removed / 3)
                    + " triangles in " + candidates.Count + " rear islands; source=" + Source.name + ", weights/submeshes retained.");
            }
            catch (Exception exception)
            {
                // If the clone was created before the failure, the renderer is pointed back at the
                // source before the clone is destroyed.
                if (filtered)
                {
                    if (skin && skin.sharedMesh == filtered)
                    {
                        skin.sharedMesh = Source;
                    }
                    UnityEngine.Object.Destroy(filtered);
                    filtered = null;
                }

                Debug.LogWarning("WARLOCK PACK MESH: source retained after cutout failure: " + exception.Message);
            }
            finally
            {
                if (baked)
                {
                    UnityEngine.Object.Destroy(baked);
                }
            }
        }

        /// <summary>
        /// Recognises either the original or the trimmed mesh, so a renderer showing either one
        /// counts as managed by this cutout.
        /// </summary>
        internal bool Matches(Mesh mesh) { return mesh == Source || mesh == filtered; }

        /// <summary>
        /// Re-applies the clone only when the renderer was reset to the source; any other mesh
        /// assigned in the meantime is left alone.
        /// </summary>
        internal void Refresh()
        {
            if (skin && filtered && skin.sharedMesh == Source)
            {
                skin.sharedMesh = filtered;
            }
        }

        /// <summary>
        /// Restores the source only if the clone is still the assigned mesh, so a mesh set
        /// elsewhere is not overwritten.
        /// </summary>
        public void Dispose()
        {
            if (skin && filtered && skin.sharedMesh == filtered)
            {
                skin.sharedMesh = Source;
            }

            if (filtered)
            {
                UnityEngine.Object.Destroy(filtered);
            }

            filtered = null;
        }

        /// <summary>
        /// Path halving: each visited node is re-pointed to its grandparent, which keeps later
        /// lookups short.
        /// </summary>
        private static int Find(int index, ref int[] parent)
        {
            while (parent[index] != index)
            {
                parent[index] = parent[parent[index]];
                index = parent[index];
            }

            return index;
        }

        /// <summary>
        /// Roots are linked without rank, so the first argument's root becomes the parent.
        /// </summary>
        private static void Union(int a, int b, ref int[] parent)
        {
            a = Find(a, ref parent);
            b = Find(b, ref parent);
            if (a != b)
            {
                parent[b] = a;
            }
        }

        private sealed class Island
        {
            internal int count;
            /// <summary>
            /// Infinite starting bounds make the first Add set both min and max to that point.
            /// </summary>
            internal Vector3 min = Vector3.one * float.PositiveInfinity;
            internal Vector3 max = Vector3.one * float.NegativeInfinity;

            internal void Add(Vector3 point)
            {
                count += 1;
                min = Vector3.Min(min, point);
                max = Vector3.Max(max, point);
            }
        }
    }
}
