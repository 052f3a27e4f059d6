/*
 * Gives a mesh UV coordinates and manages camo net visuals on parts. CamoNetUvBuilder.Build takes
 * a mesh and a matrix into UV space. For each triangle it picks the axis its normal most faces in
 * that space and projects the corners onto the other two axes, giving every triangle three
 * vertices of its own, then remaps open boundary loops onto the first copy of each source vertex.
 * BuildCharts and its helpers are a second unwrap that groups triangles into crease-bounded charts
 * and picks each chart's projection by edge-length distortion. CamoNetCoverage finds a part's
 * CamoNetPartModule and adds, restores, rebuilds or removes its net visual, keeping the module's
 * flags, parameters and visual reference consistent; symmetry and scene helpers apply add and
 * remove across groups of parts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CamoNet
{
    /// <summary>
    /// Turns a source mesh into a mesh whose vertices carry UVs measured in the space of a
    /// caller-supplied matrix, while vertex positions stay in the source mesh's own space.
    /// </summary>
    internal static class CamoNetUvBuilder
    {
        /// <summary>
        /// A cosine used as a threshold on the dot product of two unit face normals, so adjacent
        /// triangles share a chart only when their normals are at most about 55 degrees apart.
        /// </summary>
        const float ChartNormalCos = 0.5735764f; // charts split at a real crease, not every small facet bend

        internal static CamoNetMeshData Build(CamoNetMeshData source, Matrix4x4 toUvSpace)
        {
            // Fewer than three indices means there is no whole triangle, so the same source object
            // is returned unchanged with no UVs added.
            if (source == null || source.Triangles == null || source.Triangles.Length < 3) return source;
            return BuildTriplanar(source, toUvSpace);
        }

        static CamoNetMeshData BuildTriplanar(CamoNetMeshData source, Matrix4x4 toUvSpace)
        {
            // Integer division drops any trailing one or two indices, so a Triangles array of
            // length 8 yields two triangles.
            int triangleCount = source.Triangles.Length / 3;
            List<Vector3> vertices = new List<Vector3>(triangleCount * 3);
            List<Vector3> normals = new List<Vector3>(triangleCount * 3);
            List<Vector2> uvs = new List<Vector2>(triangleCount * 3);
            List<int> triangles = new List<int>(triangleCount * 3);
            // Maps each source vertex index to the output index of its first copy; the boundary
            // loop remap below relies on it because later copies of the same vertex are never
            // recorded.
            Dictionary<int, int> firstOutput = new Dictionary<int, int>(source.Vertices.Length);
            for (int tri = 0; tri < triangleCount; tri++)
            {
                int a = source.Triangles[tri * 3];
                int b = source.Triangles[tri * 3 + 1];
                int c = source.Triangles[tri * 3 + 2];
                Vector3 rootPosA = source.Vertices[a], rootPosB = source.Vertices[b], rootPosC = source.Vertices[c];
                // The unnormalised cross product is enough, because DominantAxis compares only the
                // relative sizes of its components; a degenerate triangle gives a zero vector and
                // falls to axis 0.
                Vector3 rootDir = Vector3.Cross(rootPosB - rootPosA, rootPosC - rootPosA);
                // MultiplyVector ignores the matrix translation, so the face direction is judged
                // in UV space orientation no matter where that space's origin lies.
                int axis = DominantAxis(toUvSpace.MultiplyVector(rootDir));

                AddTriplanarVertex(vertices, normals, uvs, firstOutput, source, a, axis, toUvSpace);
                AddTriplanarVertex(vertices, normals, uvs, firstOutput, source, b, axis, toUvSpace);
                AddTriplanarVertex(vertices, normals, uvs, firstOutput, source, c, axis, toUvSpace);
                // The three vertices just appended are this triangle's own copies, so the new
                // triangle points at the last three output indices and keeps the source winding
                // order.
                triangles.Add(vertices.Count - 3);
                triangles.Add(vertices.Count - 2);
                triangles.Add(vertices.Count - 1);
            }
            var output = new CamoNetMeshData
            {
                Vertices = vertices.ToArray(),
                Normals = normals.ToArray(),
                Uvs = uvs.ToArray(),
                Triangles = triangles.ToArray(),
                Bounds = source.Bounds,
            };
            // A loop is kept only if every one of its vertices is used by some triangle; for
            // example, a loop [4, 7, 9] where no triangle references 7 is dropped without a log
            // entry.
            for (int i = 0; i < source.OpenBoundaryLoops.Count; i++)
            {
                int[] sourceLoop = source.OpenBoundaryLoops[i];
                var mapped = new int[sourceLoop.Length];
                bool complete = true;
                for (int j = 0; j < sourceLoop.Length; j++)
                {
                    int firstCopy;
                    if (!firstOutput.TryGetValue(sourceLoop[j], out firstCopy))
                    {
                        complete = false;
                        break;
                    }
                    mapped[j] = firstCopy;
                }
                if (complete) output.OpenBoundaryLoops.Add(mapped);
            }
            CamoNetLog.Info("UV triplanar: tris=" + triangleCount + ", split verts=" + output.Vertices.Length + ", root-space projection.");
            return output;
        }

        /// <summary>
        /// Appends one vertex with its position in source space, its source normal and a UV taken
        /// from its UV-space position. Source.Normals must be indexed like Source.Vertices.
        /// </summary>
        static void AddTriplanarVertex(List<Vector3> vertices, List<Vector3> normals, List<Vector2> uvs,
            Dictionary<int, int> firstOutput, CamoNetMeshData source, int sourceIndex, int axis, Matrix4x4 toUvSpace)
        {
            Vector3 local = source.Vertices[sourceIndex];
            // MultiplyPoint3x4 applies translation as well as rotation and scale, so the UV origin
            // follows the matrix's origin.
            Vector3 root = toUvSpace.MultiplyPoint3x4(local);
            Vector2 uv;
            // Axis 0 (normal mostly along x) maps z,y to u,v; axis 1 maps x,z; axis 2 maps x,y.
            // The same table is used in TryCandidate and GetCylindrical.
            switch (axis)
            {
                case 0: uv = new Vector2(root.z, root.y); break;
                case 1: uv = new Vector2(root.x, root.z); break;
                default: uv = new Vector2(root.x, root.y); break;
            }
            int output = vertices.Count;
            vertices.Add(local);
            normals.Add(source.Normals[sourceIndex]);
            uvs.Add(uv);
            // Only the first triangle that uses a source vertex fixes its entry, so boundary loops
            // map to the copy from the lowest-numbered triangle.
            if (!firstOutput.ContainsKey(sourceIndex)) firstOutput.Add(sourceIndex, output);
        }

        /// <summary>
        /// Returns 0, 1 or 2 for the largest absolute component of the direction.
        /// </summary>
        static int DominantAxis(Vector3 normal)
        {
            float x = Mathf.Abs(normal.x), y = Mathf.Abs(normal.y), z = Mathf.Abs(normal.z);
            // Ties go to the earlier axis: (0.5, -0.5, 0.2) gives 0 because x >= y, and (0, 0.4,
            // 0.4) gives 1.
            return x >= y && x >= z ? 0 : y >= z ? 1 : 2;
        }

        // Splits the mesh into charts of edge-connected triangles without sharp creases and unwraps each
        // chart separately; vertices on shared chart edges are duplicated so each chart gets its own UVs.
        static CamoNetMeshData BuildCharts(CamoNetMeshData source, Matrix4x4 toUvSpace)
        {
            // Repeats Build's guard so the method also returns an unchanged source when called
            // directly with no whole triangle.
            if (source == null || source.Triangles == null || source.Triangles.Length < 3) return source;
            int triangleCount = source.Triangles.Length / 3;
            Vector3[] normals = new Vector3[triangleCount];
            for (int tri = 0; tri < triangleCount; tri++)
            {
                int a = source.Triangles[tri * 3], b = source.Triangles[tri * 3 + 1], c = source.Triangles[tri * 3 + 2];
                Vector3 n = Vector3.Cross(source.Vertices[b] - source.Vertices[a], source.Vertices[c] - source.Vertices[a]);
                // A near-zero cross product marks a degenerate triangle; it gets Vector3.up so the
                // dot test below still has a unit vector to compare.
                normals[tri] = n.sqrMagnitude > 1e-12f ? n.normalized : Vector3.up;
            }
            // Each undirected edge maps to the list of triangles that contain it, keyed by its two
            // vertex indices in sorted order.
            var edges = new Dictionary<long, List<int>>(triangleCount * 2);
            for (int tri = 0; tri < triangleCount; tri++)
            {
                AddEdge(edges, source.Triangles[tri * 3], source.Triangles[tri * 3 + 1], tri);
                AddEdge(edges, source.Triangles[tri * 3 + 1], source.Triangles[tri * 3 + 2], tri);
                AddEdge(edges, source.Triangles[tri * 3 + 2], source.Triangles[tri * 3], tri);
            }
            List<int>[] adjacency = new List<int>[triangleCount];
            foreach (List<int> pair in edges.Values)
            {
                // An edge with a single owner is an open border and links nothing. An edge with
                // three or more owners links every pair of them.
                if (pair.Count < 2) continue;
                for (int i = 0; i < pair.Count; i++)
                    for (int j = i + 1; j < pair.Count; j++)
                    {
                        AddAdjacency(adjacency, pair[i], pair[j]);
                        AddAdjacency(adjacency, pair[j], pair[i]);
                    }
            }
            int[] componentByTri = new int[triangleCount];
            for (int i = 0; i < componentByTri.Length; i++) componentByTri[i] = -1;
            List<List<int>> charts = new List<List<int>>();
            // Breadth-first flood fill: each unvisited triangle seeds a new chart, and neighbours
            // join only if their normal is within the threshold of the triangle they were reached
            // from. Gradual curvature can therefore grow one chart well past the threshold, for
            // example a strip bending 30 degrees at each edge.
            for (int start = 0; start < triangleCount; start++)
            {
                if (componentByTri[start] >= 0) continue;
                var component = new List<int>();
                var queue = new Queue<int>();
                queue.Enqueue(start);
                // The chart id is written when a triangle is queued, not when it is dequeued, so a
                // triangle reachable from several neighbours is queued only once.
                componentByTri[start] = charts.Count;
                while (queue.Count > 0)
                {
                    int tri = queue.Dequeue();
                    component.Add(tri);
                    List<int> neighbours = adjacency[tri];
                    if (neighbours == null) continue;
                    for (int i = 0; i < neighbours.Count; i++)
                    {
                        int other = neighbours[i];
                        if (componentByTri[other] >= 0 || Vector3.Dot(normals[tri], normals[other]) < ChartNormalCos) continue;
                        componentByTri[other] = charts.Count;
                        queue.Enqueue(other);
                    }
                }
                // The start triangle is always added, so every chart holds at least one triangle.
                if (component.Count > 0) charts.Add(component);
            }

            // Initial capacity guesses at a few seam duplicates per chart; the lists still grow if
            // more are needed.
            var outVertices = new List<Vector3>(source.Vertices.Length + charts.Count * 8);
            var outNormals = new List<Vector3>(source.Vertices.Length + charts.Count * 8);
            var outUvs = new List<Vector2>(source.Vertices.Length + charts.Count * 8);
            var outTris = new List<int>(source.Triangles.Length);
            var firstOutput = new Dictionary<int, int>();
            float distortion = 0f;
            for (int c = 0; c < charts.Count; c++)
            {
                List<int> chart = charts[c];
                float chartDistortion;
                Dictionary<int, Vector2> local = BuildChartUvs(source, chart, toUvSpace, out chartDistortion);
                distortion += chartDistortion;
                // Source-to-output index map scoped to one chart: vertices are shared inside a
                // chart but duplicated on each chart they touch, so each chart keeps its own UVs.
                var copies = new Dictionary<int, int>();
                for (int i = 0; i < chart.Count; i++)
                {
                    int tri = chart[i];
                    for (int k = 0; k < 3; k++)
                    {
                        int old = source.Triangles[tri * 3 + k];
                        int copy;
                        if (!copies.TryGetValue(old, out copy))
                        {
                            copy = outVertices.Count;
                            copies.Add(old, copy);
                            outVertices.Add(source.Vertices[old]);
                            outNormals.Add(source.Normals[old]);
                            outUvs.Add(local[old]);
                            // As in BuildTriplanar, boundary loops refer to the copy made by the
                            // first chart that reached the vertex.
                            if (!firstOutput.ContainsKey(old)) firstOutput.Add(old, copy);
                        }
                        outTris.Add(copy);
                    }
                }
            }
            var output = new CamoNetMeshData
            {
                Vertices = outVertices.ToArray(),
                Normals = outNormals.ToArray(),
                Uvs = outUvs.ToArray(),
                Triangles = outTris.ToArray(),
                Bounds = source.Bounds,
            };
            for (int i = 0; i < source.OpenBoundaryLoops.Count; i++)
            {
                int[] sourceLoop = source.OpenBoundaryLoops[i];
                var mapped = new int[sourceLoop.Length];
                bool complete = true;
                for (int j = 0; j < sourceLoop.Length; j++)
                {
                    int firstCopy;
                    if (!firstOutput.TryGetValue(sourceLoop[j], out firstCopy))
                    {
                        complete = false;
                        break;
                    }
                    mapped[j] = firstCopy;
                }
                if (complete) output.OpenBoundaryLoops.Add(mapped);
            }
            CamoNetLog.Info("UV unwrap: charts=" + charts.Count + ", source verts=" + source.Vertices.Length +
                ", split verts=" + output.Vertices.Length + ", edge distortion=" +
                (distortion / Mathf.Max(1, charts.Count)).ToString("0.0000"));
            return output;
        }

        /// <summary>
        /// Scores one planar projection per axis and returns UVs keyed by source vertex index,
        /// along with the winning score through score.
        /// </summary>
        static Dictionary<int, Vector2> BuildChartUvs(CamoNetMeshData source, List<int> chart, Matrix4x4 toUvSpace, out float score)
        {
            List<int> vertices = CollectVertices(source, chart);
            var best = new Candidate { Score = float.MaxValue, Uvs = null };
            for (int axis = 0; axis < 3; axis++)
                TryCandidate(source, chart, vertices, axis, ProjectionKind.Planar, toUvSpace, ref best);
            // If every candidate scored float.MaxValue, none replaced the initial entry, so Uvs
            // stays null, every vertex gets (0, 0) and the reported score is 0.
            score = best.Score == float.MaxValue ? 0f : best.Score;
            var result = new Dictionary<int, Vector2>(vertices.Count);
            for (int i = 0; i < vertices.Count; i++) result[vertices[i]] = best.Uvs != null ? best.Uvs[i] : Vector2.zero;
            return result;
        }

        /// <summary>
        /// Computes UVs for one projection kind and axis, indexed in step with vertices, and
        /// replaces best only when the new score is strictly lower, so on a tie the earlier axis
        /// wins.
        /// </summary>
        static void TryCandidate(CamoNetMeshData source, List<int> chart, List<int> vertices, int axis, ProjectionKind kind,
            Matrix4x4 toUvSpace, ref Candidate best)
        {
            var uvs = new Vector2[vertices.Count];
            if (kind == ProjectionKind.Planar)
            {
                for (int i = 0; i < vertices.Count; i++)
                {
                    Vector3 p = toUvSpace.MultiplyPoint3x4(source.Vertices[vertices[i]]);
                    switch (axis)
                    {
                        case 0: uvs[i] = new Vector2(p.z, p.y); break;
                        case 1: uvs[i] = new Vector2(p.x, p.z); break;
                        default: uvs[i] = new Vector2(p.x, p.y); break;
                    }
                }
            }
            else
            {
                // The cylinder centre is the plain average of the chart's vertex positions in
                // source space, and Max(1, ...) keeps the division defined for an empty list.
                Vector3 center = Vector3.zero;
                for (int i = 0; i < vertices.Count; i++) center += source.Vertices[vertices[i]];
                center /= Mathf.Max(1, vertices.Count);
                float sinSum = 0f, cosSum = 0f, radiusSum = 0f;
                for (int i = 0; i < vertices.Count; i++)
                {
                    float angle, radius;
                    GetCylindrical(source.Vertices[vertices[i]] - center, axis, out angle, out radius);
                    sinSum += Mathf.Sin(angle);
                    cosSum += Mathf.Cos(angle);
                    radiusSum += radius;
                }
                // A circular mean built from summed sines and cosines, so angles on both sides of
                // the plus or minus pi seam average near the seam and not near zero.
                float meanAngle = Mathf.Atan2(sinSum, cosSum);
                float uScale = radiusSum / Mathf.Max(1, vertices.Count);
                for (int i = 0; i < vertices.Count; i++)
                {
                    Vector3 p = source.Vertices[vertices[i]] - center;
                    float angle, radius;
                    GetCylindrical(p, axis, out angle, out radius);
                    // Shifts each angle by whole turns to lie within pi of the mean. Example: mean
                    // 3.0 and angle -3.0 give round(6.0 / 6.283) = 1, so the angle becomes 3.283
                    // and the chart does not tear at the seam.
                    angle += Mathf.Round((meanAngle - angle) / (2f * Mathf.PI)) * 2f * Mathf.PI;
                    // The angle offset times the mean radius turns arc angle into an approximate
                    // length for u, and the position along the axis becomes v.
                    uvs[i] = new Vector2((angle - meanAngle) * uScale, Component(p, axis));
                }
            }
            float score = ScoreChart(source, chart, vertices, uvs);
            if (score < best.Score)
            {
                best.Kind = kind;
                best.Axis = axis;
                best.Uvs = uvs;
                best.Score = score;
            }
        }

        /// <summary>
        /// Holds the best projection found so far; Score starts at float.MaxValue so the first
        /// finite score wins.
        /// </summary>
        struct Candidate
        {
            internal ProjectionKind Kind;
            internal int Axis;
            internal Vector2[] Uvs;
            internal float Score;
        }

        enum ProjectionKind { Planar, Cylindrical }

        /// <summary>
        /// Mean squared relative error between each triangle edge's source-space length and its UV
        /// length. Example: an edge of length 2 with UV length 1.5 adds (-0.25)^2 = 0.0625. An edge
        /// shared by two triangles is counted once for each, and any scale in the UV matrix shows
        /// up directly as error.
        /// </summary>
        static float ScoreChart(CamoNetMeshData source, List<int> chart, List<int> vertices, Vector2[] uvs)
        {
            var positions = new Dictionary<int, int>(vertices.Count);
            for (int i = 0; i < vertices.Count; i++) positions[vertices[i]] = i;
            float sum = 0f;
            int count = 0;
            for (int i = 0; i < chart.Count; i++)
            {
                int tri = chart[i];
                for (int k = 0; k < 3; k++)
                {
                    int a = source.Triangles[tri * 3 + k];
                    int b = source.Triangles[tri * 3 + (k + 1) % 3];
                    float l0 = (source.Vertices[a] - source.Vertices[b]).magnitude;
                    // Edges shorter than 1e-5 are skipped to avoid dividing by a near-zero length.
                    if (l0 < 1e-5f) continue;
                    Vector2 ua = uvs[positions[a]], ub = uvs[positions[b]];
                    // One non-finite UV disqualifies the whole candidate by returning the worst
                    // possible score.
                    if (float.IsNaN(ua.x) || float.IsNaN(ua.y) || float.IsNaN(ub.x) || float.IsNaN(ub.y) ||
                        float.IsInfinity(ua.x) || float.IsInfinity(ua.y) || float.IsInfinity(ub.x) || float.IsInfinity(ub.y))
                        return float.MaxValue;
                    float error = ((ua - ub).magnitude - l0) / l0;
                    sum += error * error;
                    count++;
                }
            }
            // A chart whose edges were all skipped scores float.MaxValue, so it cannot beat
            // another candidate.
            return count > 0 ? sum / count : float.MaxValue;
        }

        /// <summary>
        /// Returns each vertex used by the chart once, in order of first appearance; a vertex's
        /// list position is its index into the candidate UV arrays.
        /// </summary>
        static List<int> CollectVertices(CamoNetMeshData source, List<int> chart)
        {
            var set = new HashSet<int>();
            var output = new List<int>();
            for (int i = 0; i < chart.Count; i++)
            {
                int tri = chart[i];
                for (int k = 0; k < 3; k++)
                {
                    int v = source.Triangles[tri * 3 + k];
                    if (set.Add(v)) output.Add(v);
                }
            }
            return output;
        }

        /// <summary>
        /// Registers a triangle as an owner of the undirected edge (a, b) and skips zero-length
        /// index pairs.
        /// </summary>
        static void AddEdge(Dictionary<long, List<int>> edges, int a, int b, int triangle)
        {
            if (a == b) return;
            int min = Mathf.Min(a, b), max = Mathf.Max(a, b);
            // Packs the smaller index into the high 32 bits and the larger into the low 32, so (5,
            // 2) and (2, 5) give the same key. The uint cast stops a negative int from
            // sign-extending over the high half.
            long key = ((long)min << 32) | (uint)max;
            List<int> owners;
            if (!edges.TryGetValue(key, out owners))
            {
                owners = new List<int>(2);
                edges.Add(key, owners);
            }
            // Guards against a triangle that lists the same edge twice, as in the index triple 3,
            // 5, 3.
            if (!owners.Contains(triangle)) owners.Add(triangle);
        }

        /// <summary>
        /// Creates a triangle's neighbour list on first use; Contains keeps a neighbour that shares
        /// two edges with it from being listed twice.
        /// </summary>
        static void AddAdjacency(List<int>[] adjacency, int a, int b)
        {
            if (adjacency[a] == null) adjacency[a] = new List<int>(3);
            if (!adjacency[a].Contains(b)) adjacency[a].Add(b);
        }

        /// <summary>
        /// Converts an offset into polar form in the plane perpendicular to the axis, using the
        /// same coordinate pairs as the planar projection; the angle lies in the range minus pi to
        /// pi.
        /// </summary>
        static void GetCylindrical(Vector3 relative, int axis, out float angle, out float radius)
        {
            float x, y;
            if (axis == 0) { x = relative.z; y = relative.y; }
            else if (axis == 1) { x = relative.x; y = relative.z; }
            else { x = relative.x; y = relative.y; }
            angle = Mathf.Atan2(y, x);
            radius = Mathf.Sqrt(x * x + y * y);
        }

        /// <summary>
        /// Returns the coordinate along the chosen axis, used as the v coordinate of a cylindrical
        /// projection.
        /// </summary>
        static float Component(Vector3 vector, int axis)
        {
            return axis == 0 ? vector.x : axis == 1 ? vector.y : vector.z;
        }
    }

    /// <summary>
    /// Adds and removes nets by changing the CamoNetPartModule found on each part, and applies
    /// those changes to symmetry groups or to every part in the current scene.
    /// </summary>
    internal static class CamoNetCoverage
    {
        /// <summary>
        /// Returns the first CamoNetPartModule in the part's module list, or null for a null part
        /// or a part without one.
        /// </summary>
        internal static CamoNetPartModule GetModule(Part part)
        {
            if (part == null || part.Modules == null) return null;
            for (int i = 0; i < part.Modules.Count; i++)
            {
                CamoNetPartModule m = part.Modules[i] as CamoNetPartModule;
                if (m != null) return m;
            }
            return null;
        }

        internal static bool HasNet(Part part)
        {
            CamoNetPartModule m = GetModule(part);
            return m != null && m.netEnabled;
        }

        /// <summary>
        /// Returns true only if a new net was created and the module marked covered. Every false
        /// return leaves netEnabled unchanged; a failed visual creation also leaves parameters
        /// unchanged.
        /// </summary>
        internal static bool AddNet(Part part)
        {
            CamoNetPartModule module = GetModule(part);
            if (module == null)
            {
                CamoNetLog.Warn("Part '" + (part != null ? part.partName : "<null>") +
                    "' has no CamoNetPartModule; check the ModuleManager patch.");
                return false;
            }
            if (module.netEnabled) return false;              // already covered, nothing to do
            if (!module.allowCoverage)
            {
                // Part is known to be non-null here, because GetModule returned a module.
                CamoNetLog.Info("Part '" + part.partName + "' has net coverage disabled in PAW; skipping.");
                return false;
            }

            // If a net visual is already resident (removed from the coverage list without clearing
            // it, or loaded in a weird state) tear it down first so we don't stack two nets.
            if (module.visual != null)
            {
                // Object.Destroy defers the actual destruction until later in the frame, so the
                // reference is cleared at once to keep later code from reusing the old visual.
                UnityEngine.Object.Destroy(module.visual.gameObject);
                module.visual = null;
            }

            CamoNetParameters p = CamoNetGlobalSettings.Instance.Defaults.Clone();
            // The seed is derived from the part's instance id and wraps on overflow in the default
            // unchecked context. For example, id -1000 gives -30983.
            p.Seed = part.GetInstanceID() * 31 + 17;

            bool useCache = !CamoNetDynamicClassifier.IsDynamic(part);
            CamoNetVisual visual;
            if (!TryCreateVisual(part, p, useCache, out visual)) return false;

            // Module state is written only after the visual exists, so a failed creation never
            // leaves the module marked covered without a net.
            module.parameters = p;
            module.useGlobalDefaults = true;
            module.visual = visual;
            module.dynamicController = null;
            module.netEnabled = true;
            module.netVisible = true;
            AttachWingVisual(module, visual);
            visual.SetVisible(true);
            // Called after every flag above is set, so the refresh sees the final covered and
            // visible state.
            module.RefreshPawState();
            return true;
        }

        // Rebuild a net whose visual is gone but whose coverage flag survived (loaded off the saved
        // node). Parameters were restored from the node in OnLoad, so this only recreates geometry.
        internal static bool RestoreNet(CamoNetPartModule module)
        {
            // Only modules whose coverage flag survived are restored; false here means nothing was
            // attempted.
            if (module == null || module.part == null || !module.netEnabled) return false;
            if (module.visual != null) return true;      // already resident
            // Coverage turned off for the part clears the surviving flag instead of rebuilding.
            if (!module.allowCoverage) { module.netEnabled = false; return false; }

            Part part = module.part;
            if (module.parameters == null)
            {
                // Saves without stored parameters fall back to the global defaults.
                module.parameters = CamoNetGlobalSettings.Instance.Defaults.Clone();
                module.parameters.Seed = part.GetInstanceID() * 31 + 17;
                module.useGlobalDefaults = true;
            }

            bool useCache = !CamoNetDynamicClassifier.IsDynamic(part);
            CamoNetVisual visual;
            if (!TryCreateVisual(part, module.parameters, useCache, out visual))
            {
                CamoNetLog.Warn("Could not restore net visual for part '" + part.partName + "'.");
                return false;  // leave coverage flag set; a later rebuild may still fix it
            }

            module.visual = visual;
            module.dynamicController = null;
            AttachWingVisual(module, visual);
            // Visibility follows the restored netVisible flag, whereas AddNet always shows a new
            // net.
            visual.SetVisible(module.netVisible);
            module.RefreshPawState();
            CamoNetLog.Info("restored net visual for '" + part.partName + "'.");
            return true;
        }

        // Reparent an incremental net under the single visible readable mesh of its part, so the net
        // follows that mesh's transform.
        static void AttachWingVisual(CamoNetPartModule module, CamoNetVisual visual)
        {
            // The flag is reset first, so a return from any check below leaves it false unless a
            // parenting case applies.
            module.parentedRendererVisual = false;
            if (module == null || visual == null || module.part == null) return;
            // Grouped visuals are already parented per renderer.
            if (visual.IsGroup)
            {
                module.parentedRendererVisual = true;
                return;
            }
            // Only parts that CamoNetDynamicClassifier reports as Incremental are reparented onto
            // one renderer.
            if (CamoNetDynamicClassifier.Classify(module.part) != CamoNetDynamicMode.Incremental) return;
            var candidates = new List<MeshFilter>();
            foreach (MeshFilter f in module.part.GetComponentsInChildren<MeshFilter>(true))
            {
                // Skips meshes that cannot be read, the net's own CamoNet_ objects, meshes
                // belonging to a child part, and renderers that are disabled or inactive.
                if (f == null || f.sharedMesh == null || !f.sharedMesh.isReadable) continue;
                if (f.name != null && f.name.StartsWith("CamoNet_", StringComparison.Ordinal)) continue;
                if (f.GetComponentInParent<Part>() != module.part) continue;
                MeshRenderer r = f.GetComponent<MeshRenderer>();
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                candidates.Add(f);
            }
            // With zero or several candidates the choice is ambiguous, so the visual keeps its
            // current parent.
            if (candidates.Count != 1) return;
            Transform owner = candidates[0].transform;
            // worldPositionStays set to true keeps the net's current world pose when it is moved
            // under the mesh.
            visual.transform.SetParent(owner, true);
            module.parentedRendererVisual = true;
            CamoNetLog.Info("incremental net parented to '" + owner.name + "' for part '" + module.part.partName + "'.");
        }

        /// <summary>
        /// Replaces an existing net's visual using the parameters already stored on the module.
        /// Unlike AddNet it keeps dynamicController and notifies it once the new visual is in
        /// place.
        /// </summary>
        internal static bool RebuildDynamic(CamoNetPartModule module)
        {
            if (module == null || module.part == null || !module.netEnabled || module.parameters == null) return false;
            if (module.visual != null)
            {
                UnityEngine.Object.Destroy(module.visual.gameObject);
                module.visual = null;
            }
            CamoNetVisual visual;
            if (!TryCreateVisual(module.part, module.parameters, false, out visual))
            {
                CamoNetLog.Warn("Dynamic rebuild failed for part '" + module.part.partName + "'.");
                return false;
            }
            module.visual = visual;
            // Only grouped visuals count as renderer-parented here, because this path does not
            // call AttachWingVisual.
            module.parentedRendererVisual = visual.IsGroup;
            visual.SetVisible(module.netVisible);
            if (module.dynamicController != null) module.dynamicController.OnVisualRebuilt();
            return true;
        }
        /// <summary>
        /// Creates the per-renderer net for a part; on any failure visual is null and false is
        /// returned.
        /// </summary>
        static bool TryCreateVisual(Part part, CamoNetParameters parameters, bool useCache, out CamoNetVisual visual)
        {
            visual = null;
            if (part == null || parameters == null) return false;
            visual = CamoNetVisual.CreateDynamic(part, parameters);
            if (visual == null)
            {
                CamoNetLog.Warn("Part '" + part.partName + "' could not create the per-renderer net.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Clears coverage and destroys the visual. Parameters are dropped, so a later AddNet
        /// starts again from cloned global defaults.
        /// </summary>
        internal static bool RemoveNet(Part part)
        {
            CamoNetPartModule module = GetModule(part);
            if (module == null || !module.netEnabled) return false;
            module.netEnabled = false;
            module.parameters = null;
            module.useGlobalDefaults = true;
            module.dynamicController = null;
            if (module.visual != null)
            {
                UnityEngine.Object.Destroy(module.visual.gameObject);
                module.visual = null;
            }
            module.OnNetRemoved();
            return true;
        }

        /// <summary>
        /// Appends the part and its symmetry counterparts to output, skipping any already present,
        /// so overlapping groups can be gathered into one list.
        /// </summary>
        internal static void AddSymmetryGroup(Part part, List<Part> output)
        {
            if (part == null) return;
            if (!output.Contains(part)) output.Add(part);
            if (part.symmetryCounterparts == null) return;
            for (int i = 0; i < part.symmetryCounterparts.Count; i++)
            {
                Part counterpart = part.symmetryCounterparts[i];
                if (counterpart != null && !output.Contains(counterpart)) output.Add(counterpart);
            }
        }

        /// <summary>
        /// Returns how many parts in the group actually gained a net; parts already covered or not
        /// allowed coverage are not counted.
        /// </summary>
        internal static int AddNetWithSymmetry(Part part)
        {
            List<Part> group = new List<Part>(); AddSymmetryGroup(part, group);
            int changed = 0;
            for (int i = 0; i < group.Count; i++) if (AddNet(group[i])) changed++;
            return changed;
        }

        internal static int RemoveNetWithSymmetry(Part part)
        {
            List<Part> group = new List<Part>(); AddSymmetryGroup(part, group);
            int changed = 0;
            for (int i = 0; i < group.Count; i++) if (RemoveNet(group[i])) changed++;
            return changed;
        }

        /// <summary>
        /// Removes nets from every part the current scene exposes and returns how many were
        /// removed.
        /// </summary>
        internal static int ClearAllInScene()
        {
            List<Part> parts = GetSceneParts();
            int changed = 0;
            for (int i = 0; i < parts.Count; i++) if (RemoveNet(parts[i])) changed++;
            return changed;
        }

        /// <summary>
        /// Returns a new list, so callers may change nets while iterating without altering the
        /// ship's or vessel's own list. In flight only the active vessel is included, and any other
        /// scene returns an empty list.
        /// </summary>
        internal static List<Part> GetSceneParts()
        {
            var parts = new List<Part>();
            if (HighLogic.LoadedSceneIsEditor)
            {
                if (EditorLogic.fetch != null && EditorLogic.fetch.ship != null)
                    parts.AddRange(EditorLogic.fetch.ship.parts);
            }
            else if (HighLogic.LoadedSceneIsFlight && FlightGlobals.ActiveVessel != null)
            {
                parts.AddRange(FlightGlobals.ActiveVessel.parts);
            }
            return parts;
        }
    }
}
