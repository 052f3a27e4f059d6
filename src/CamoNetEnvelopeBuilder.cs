/*
 * Builds an outward-offset copy of a part's mesh and caches finished meshes. Build captures the
 * part's own mesh, while BuildRendererData takes a mesh the caller supplies. Both pass it through
 * BuildRawShell, which gives every kept triangle its own three vertices, a winding that matches
 * the source normals and per-corner outward normals. Each vertex is then pushed along its normal,
 * bounds are computed, and CamoNetUvBuilder adds UVs. The welding, boundary-tracing, smoothing and
 * capping helpers edit shared position, normal and index lists in place. CamoNetGeometryCache keys
 * finished meshes by a string that describes the part's transform, its visible meshes and the
 * scene layout.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CamoNet
{
    /// <summary>
    /// Builds the clearance-offset envelope mesh around a part's geometry.
    /// </summary>
    internal static class CamoNetEnvelopeBuilder
    {
        /// <summary>
        /// Offset distance along each normal in Build, in the part's local units: a vertex at
        /// (0,0,1) with normal (0,0,1) ends at (0,0,1.002).
        /// </summary>
        internal const float Clearance = 0.002f;
        /// <summary>
        /// Positions are scaled by this and rounded, so points merge only when they fall in the
        /// same 0.0001-wide grid cell: x = 0.12344 gives key 1234, but 0.12346 gives 1235.
        /// </summary>
        const float WeldQuantum = 10000f;
        const float ContactTolerance = 0.004f;
        /// <summary>
        /// Serves both as the smallest radius ComputeRobustEnvelope returns and as the distance for
        /// the contact probe when deciding whether a boundary loop touches another part.
        /// </summary>
        const float BoundaryConnectedTolerance = 0.02f;
        /// <summary>
        /// With SmoothingLambda, each pass moves a loop vertex 20% of the way toward the midpoint
        /// of its two loop neighbours.
        /// </summary>
        const int SmoothingIterations = 2;
        const float SmoothingLambda = 0.2f;

        /// <summary>
        /// Returns null when the part is null, capture fails, or no triangle survives the raw
        /// shell; stats is never null.
        /// </summary>
        internal static CamoNetMeshData Build(Part part, out CamoNetBuildStats stats)
        {
            // Assigned before any early return, so the out parameter is set on every path.
            stats = new CamoNetBuildStats();
            if (part == null)
                return null;

            var source = CamoNetPartMesh.Capture(part, part.transform);
            if (source == null)
                return null;

            stats.SourceVertices = source.Vertices.Length;
            stats.SourceTriangles = source.TriangleCount;

            var welded = BuildRawShell(source);
            // Triangles holds three indices per triangle, so a count under 3 means no triangle
            // survived.
            if (welded.Triangles.Count < 3)
            {
                CamoNetLog.Warn("Envelope aborted: no non-degenerate triangles for '" + part.partName + "'.");
                return null;
            }

            stats.WeldedVertices = welded.Positions.Count;

            // Uses the fixed Clearance in the space Capture produced with part.transform, so every
            // vertex moves the same distance.
            for (var i = 0; i < welded.Positions.Count; i++)
                welded.Positions[i] += welded.Normals[i] * Clearance;

            var triangles = welded.Triangles;
            stats.FinalTriangles = triangles.Count / 3;

            var data = new CamoNetMeshData
            {
                Vertices = welded.Positions.ToArray(),
                Normals = welded.Normals.ToArray(),
                Triangles = triangles.ToArray(),
                Bounds = CamoNetPartMesh.ComputeBounds(welded.Positions.ToArray())
            };
            // No boundary tracing happens on this path, so an empty list is given rather than
            // null.
            data.OpenBoundaryLoops = new List<int[]>();
            // The identity matrix lays out UVs in the mesh's own space.
            data = CamoNetUvBuilder.Build(data, Matrix4x4.identity);

            CamoNetLog.Info("envelope built for '" + part.partName + "': source verts=" + stats.SourceVertices + ", welded=" + stats.WeldedVertices + ", source tris=" + stats.SourceTriangles + ", contact removed=" + stats.ContactTrianglesRemoved + ", boundary loops=" + stats.BoundaryLoops + ", caps=" + stats.CappedLoops + ", connected openings=" + stats.ConnectedOpenings + ", final tris=" + stats.FinalTriangles);
            return data;
        }

        /// <summary>
        /// Like Build, but the offset is per axis: Vector3.Scale multiplies component-wise, so
        /// worldClearance (0.002, 0.004, 0.002) moves a vertex with normal (0,1,0) by 0.004 along
        /// y.
        /// </summary>
        internal static CamoNetMeshData BuildRendererData(CamoNetPartMesh source, Vector3 worldClearance, Matrix4x4 uvSpace)
        {
            // Also rejects an index array shorter than one triangle before any work is done.
            if (source == null || source.Triangles == null || source.Triangles.Length < 3)
                return null;
            var welded = BuildRawShell(source);
            if (welded.Triangles.Count < 3)
                return null;
            for (var i = 0; i < welded.Positions.Count; i++)
                welded.Positions[i] += Vector3.Scale(welded.Normals[i], worldClearance);
            var data = new CamoNetMeshData
            {
                Vertices = welded.Positions.ToArray(),
                Normals = welded.Normals.ToArray(),
                Triangles = welded.Triangles.ToArray()
            };
            data.Bounds = CamoNetPartMesh.ComputeBounds(data.Vertices);
            data.OpenBoundaryLoops = new List<int[]>();
            return CamoNetUvBuilder.Build(data, uvSpace);
        }

        /// <summary>
        /// Builds the raw shell: every source triangle gets its own three
        /// vertices, its winding is turned to agree with the source normals,
        /// and triangles far from the part's robust centre or with overly
        /// long edges are skipped.
        /// </summary>
        static WeldResult BuildRawShell(CamoNetPartMesh source)
        {
            // Each kept triangle adds three unshared vertices, so the index count is an upper
            // bound for all three lists.
            var positions = new List<Vector3>(source.Triangles.Length);
            var normals = new List<Vector3>(source.Triangles.Length);
            var triangles = new List<int>(source.Triangles.Length);

            // Corners farther than this from the robust centre are outliers.
            Vector3 envelopeCentre;
            float envelopeRadius;
            // The centre and radius come from all source vertices, including any that no triangle
            // references.
            ComputeRobustEnvelope(source.Vertices, out envelopeCentre, out envelopeRadius);
            // Squared limits avoid square roots in the per-corner test; a radius of 1 gives a
            // limit of 1.55 and a squared limit of 2.4025.
            var outlierLimit = envelopeRadius * 1.5f + 0.05f;
            var outlierLimitSqr = outlierLimit * outlierLimit;

            // Edges longer than this mark a stretched, broken triangle.
            var maxEdgeLength = Mathf.Max(0.5f, envelopeRadius * 3f);
            // The floor of 0.5 matters for small parts: a radius of 0.1 still allows edges up to
            // 0.5, while a radius of 1 allows 3.
            var maxEdgeLengthSqr = maxEdgeLength * maxEdgeLength;

            var skipped = 0;
            var flipped = 0;
            // The i + 2 bound drops a trailing partial triangle when the index count is not a
            // multiple of three.
            for (var i = 0; i + 2 < source.Triangles.Length; i += 3)
            {
                var a = source.Triangles[i];
                var b = source.Triangles[i + 1];
                var c = source.Triangles[i + 2];

                var pa = source.Vertices[a];
                var pb = source.Vertices[b];
                var pc = source.Vertices[c];

                var sourceFaceNormal = Vector3.zero;
                // Only when there is exactly one normal per vertex; otherwise the sum stays zero
                // and the winding check below is skipped.
                if (source.Normals != null && source.Normals.Length == source.Vertices.Length)
                    sourceFaceNormal = source.Normals[a] + source.Normals[b] + source.Normals[c];
                // The cross product's length is twice the triangle's area and its direction
                // follows the winding.
                var area2 = Vector3.Cross(pb - pa, pc - pa);
                if (sourceFaceNormal.sqrMagnitude > 1e-10f && Vector3.Dot(area2, sourceFaceNormal) < 0f)
                {
                    // Winding disagrees with the source normals: swap two corners.
                    var swap = b;
                    b = c;
                    c = swap;
                    // Positions and the cross product are rebuilt after the swap, so area2 now
                    // points the same way as the summed normals.
                    pb = source.Vertices[b];
                    pc = source.Vertices[c];
                    area2 = Vector3.Cross(pb - pa, pc - pa);
                    flipped++;
                }

                // A triangle is dropped if any corner lies beyond the outlier limit or any edge is
                // longer than the maximum; the test runs after the flip, which leaves these
                // distances unchanged.
                var tooFar = (pa - envelopeCentre).sqrMagnitude > outlierLimitSqr
                    || (pb - envelopeCentre).sqrMagnitude > outlierLimitSqr
                    || (pc - envelopeCentre).sqrMagnitude > outlierLimitSqr
                    || (pb - pa).sqrMagnitude > maxEdgeLengthSqr
                    || (pc - pb).sqrMagnitude > maxEdgeLengthSqr
                    || (pa - pc).sqrMagnitude > maxEdgeLengthSqr;
                if (tooFar)
                {
                    skipped++;
                    continue;
                }
                // Degenerate triangles are dropped without being counted in skipped.
                if (area2.sqrMagnitude < 1e-12f)
                    continue;
                // The unit-length area2 becomes the face normal that each corner's normal is
                // checked against.
                area2.Normalize();

                // Each corner uses its own source index, so after a swap b and c still pair with
                // their own normals.
                var normalA = OutwardNormal(source.Normals, a, area2);
                var normalB = OutwardNormal(source.Normals, b, area2);
                var normalC = OutwardNormal(source.Normals, c, area2);

                // No vertices are shared, so a corner used by several faces can have a different
                // normal in each face.
                var baseIndex = positions.Count;
                positions.Add(pa); positions.Add(pb); positions.Add(pc);
                normals.Add(normalA); normals.Add(normalB); normals.Add(normalC);
                triangles.Add(baseIndex); triangles.Add(baseIndex + 1); triangles.Add(baseIndex + 2);
            }

            CamoNetLog.Info("raw shell: source tris=" + (source.Triangles.Length / 3) + ", output tris=" + (triangles.Count / 3) + ", skipped=" + skipped + ", winding flips=" + flipped + ", radius=" + envelopeRadius.ToString("0.000") + ".");
            return new WeldResult { Positions = positions, Normals = normals, Triangles = triangles };
        }

        /// <summary>
        /// Trust the part's source normal only when it agrees with the face,
        /// otherwise use the face normal.
        /// </summary>
        static Vector3 OutwardNormal(Vector3[] sourceNormals, int index, Vector3 face)
        {
            // Missing normals or an index out of range fall back to the face normal.
            if (sourceNormals == null || index < 0 || index >= sourceNormals.Length)
                return face;
            var sourceNormal = sourceNormals[index];
            if (sourceNormal.sqrMagnitude < 1e-10f)
                return face;
            sourceNormal.Normalize();
            // The 0.15 dot threshold keeps a source normal only if it lies within about 81 degrees
            // of the face normal; the one returned is unit length.
            return Vector3.Dot(sourceNormal, face) >= 0.15f ? sourceNormal : face;
        }

        /// <summary>
        /// The centre is the per-axis median and the radius is the 95th-percentile distance from
        /// it, so a few stray vertices cannot pull either one.
        /// </summary>
        static void ComputeRobustEnvelope(Vector3[] points, out Vector3 centre, out float radius)
        {
            // Empty input gives the origin with radius 0.05.
            if (points == null || points.Length == 0)
            {
                centre = Vector3.zero;
                radius = 0.05f;
                return;
            }

            var count = points.Length;
            var xs = new float[count];
            var ys = new float[count];
            var zs = new float[count];
            for (var i = 0; i < count; i++)
            {
                xs[i] = points[i].x;
                ys[i] = points[i].y;
                zs[i] = points[i].z;
            }

            Array.Sort(xs);
            Array.Sort(ys);
            Array.Sort(zs);
            // For an even count, count / 2 picks the upper middle value: with 4 points, sorted
            // index 2.
            centre = new Vector3(xs[count / 2], ys[count / 2], zs[count / 2]);

            var distances = new float[count];
            for (var i = 0; i < count; i++)
                distances[i] = (points[i] - centre).magnitude;
            Array.Sort(distances);
            // For 100 points the index is 95, the 96th smallest distance; for 20 points it is 19,
            // the largest; a single point gives index 0.
            var index = Mathf.Clamp(Mathf.RoundToInt(count * 0.95f), 0, count - 1);
            radius = Mathf.Max(BoundaryConnectedTolerance, distances[index]);
        }

        /// <summary>
        /// Merges vertices that share a quantized position, sums their normals, and drops triangles
        /// that collapse or repeat. It reads source.Normals at every vertex index, so it needs one
        /// normal per vertex.
        /// </summary>
        static WeldResult Weld(CamoNetPartMesh source, CamoNetBuildStats stats)
        {
            var positions = new List<Vector3>(source.Vertices.Length);
            var normals = new List<Vector3>(source.Vertices.Length);
            var triangles = new List<int>(source.Triangles.Length);
            var keyToIndex = new Dictionary<Vector3Int, int>(source.Vertices.Length);
            var sourceToOutput = new int[source.Vertices.Length];
            var seenTriangles = new HashSet<Vector3Int>();

            for (var i = 0; i < source.Vertices.Length; i++)
            {
                var p = source.Vertices[i];
                var key = new Vector3Int(Mathf.RoundToInt(p.x * WeldQuantum), Mathf.RoundToInt(p.y * WeldQuantum), Mathf.RoundToInt(p.z * WeldQuantum));
                int output;
                if (!keyToIndex.TryGetValue(key, out output))
                {
                    output = positions.Count;
                    keyToIndex.Add(key, output);
                    positions.Add(p);
                    normals.Add(Vector3.zero);
                }

                sourceToOutput[i] = output;
                // Normals are only summed here; RepairNormals later fills any that are near zero
                // and normalizes them all.
                normals[output] += source.Normals[i];
            }

            for (var i = 0; i + 2 < source.Triangles.Length; i += 3)
            {
                var a = sourceToOutput[source.Triangles[i]];
                var b = sourceToOutput[source.Triangles[i + 1]];
                var c = sourceToOutput[source.Triangles[i + 2]];
                // A triangle whose corners were merged into fewer than three distinct vertices has
                // no area and is skipped.
                if (a == b || b == c || a == c)
                    continue;

                // The sorted triple ignores winding: corners 7, 2, 5 give (2, 5, 7), so a second
                // copy with either winding is dropped.
                var min = Mathf.Min(a, Mathf.Min(b, c));
                var max = Mathf.Max(a, Mathf.Max(b, c));
                var mid = a + b + c - min - max;
                if (seenTriangles.Add(new Vector3Int(min, mid, max)))
                {
                    // Stored in the original order, so the first copy keeps its winding.
                    triangles.Add(a);
                    triangles.Add(b);
                    triangles.Add(c);
                }
            }

            RepairNormals(positions, normals, triangles);
            return new WeldResult { Positions = positions, Normals = normals, Triangles = triangles };
        }

        /// <summary>
        /// A normal that summed to almost zero takes the normal of the first non-degenerate face
        /// that uses it, since once that unit vector is added the near-zero test fails for every
        /// later face.
        /// </summary>
        static void RepairNormals(List<Vector3> positions, List<Vector3> normals, List<int> triangles)
        {
            for (var i = 0; i < triangles.Count; i += 3)
            {
                var a = triangles[i]; var b = triangles[i + 1]; var c = triangles[i + 2];
                var faceNormal = Vector3.Cross(positions[b] - positions[a], positions[c] - positions[a]);
                if (faceNormal.sqrMagnitude < 1e-12f)
                    continue;
                faceNormal.Normalize();
                if (normals[a].sqrMagnitude < 1e-8f) normals[a] += faceNormal;
                if (normals[b].sqrMagnitude < 1e-8f) normals[b] += faceNormal;
                if (normals[c].sqrMagnitude < 1e-8f) normals[c] += faceNormal;
            }

            for (var i = 0; i < normals.Count; i++)
                normals[i] = normals[i].sqrMagnitude > 1e-10f ? normals[i].normalized : Vector3.up;
        }

        /// <summary>
        /// Finds edges used by exactly one triangle and chains them into closed loops, smoothing
        /// each loop. A loop touching a contact vertex or lying near the probe stays open and is
        /// recorded; any other loop is capped with new triangles. contactVertices must cover every
        /// position index.
        /// </summary>
        static void BuildBoundaries(Part part, CamoNetContactProbe probe, List<Vector3> positions, List<Vector3> normals, List<int> triangles, bool[] contactVertices, CamoNetBuildStats stats, List<int[]> openBoundaryLoops)
        {
            var edges = new Dictionary<long, EdgeRecord>(triangles.Count);
            for (var i = 0; i < triangles.Count; i += 3)
            {
                AddEdge(edges, triangles[i], triangles[i + 1]);
                AddEdge(edges, triangles[i + 1], triangles[i + 2]);
                AddEdge(edges, triangles[i + 2], triangles[i]);
            }

            var boundaryOrder = new List<long>();
            var adjacency = new Dictionary<int, List<int>>();
            // Edges shared by two or more triangles are interior or non-manifold and are not part
            // of any boundary.
            foreach (var pair in edges)
            {
                if (pair.Value.Count != 1)
                    continue;
                boundaryOrder.Add(pair.Key);
                AddAdjacency(adjacency, pair.Value.A, pair.Value.B);
                AddAdjacency(adjacency, pair.Value.B, pair.Value.A);
            }

            // Each boundary edge is taken out of remaining when used, so it joins at most one
            // loop.
            var remaining = new HashSet<long>(boundaryOrder);
            for (var orderIndex = 0; orderIndex < boundaryOrder.Count; orderIndex++)
            {
                var startKey = boundaryOrder[orderIndex];
                if (!remaining.Contains(startKey))
                    continue;

                // The walk starts along the direction in which the first triangle to add the edge
                // listed it.
                var record = edges[startKey];
                var first = record.A;
                var current = record.B;
                var loop = new List<int> { first, current };
                remaining.Remove(startKey);
                // Each step consumes an edge, and the budget stops the walk after the edge count
                // plus four steps.
                var budget = boundaryOrder.Count + 4;
                while (current != first && budget-- > 0)
                {
                    List<int> neighbours;
                    if (!adjacency.TryGetValue(current, out neighbours))
                        break;

                    var next = -1;
                    // Where more than two boundary edges meet at a vertex, the first unused one in
                    // adjacency order is followed.
                    for (var i = 0; i < neighbours.Count; i++)
                    {
                        var candidate = neighbours[i];
                        var key = EdgeKey(current, candidate);
                        if (!remaining.Contains(key))
                            continue;
                        next = candidate;
                        remaining.Remove(key);
                        break;
                    }

                    // A dead end leaves the loop open; it is dropped below while its edges stay
                    // consumed.
                    if (next < 0)
                        break;
                    if (next == first)
                    {
                        current = first;
                        break;
                    }
                    loop.Add(next);
                    current = next;
                }

                // Only closed loops of three or more vertices are counted; the list does not
                // repeat the first vertex at its end.
                if (current != first || loop.Count < 3)
                    continue;

                stats.BoundaryLoops++;
                // Smoothing runs before the contact test, so the probe checks the moved positions.
                SmoothLoop(positions, loop);
                var connected = false;
                for (var i = 0; i < loop.Count; i++)
                {
                    var idx = loop[i];
                    if (contactVertices[idx] || probe.PointNear(positions[idx], BoundaryConnectedTolerance))
                    { connected = true; break; }
                }

                if (connected)
                {
                    // Opening onto another part: it stays open.
                    stats.ConnectedOpenings++;
                    openBoundaryLoops.Add(loop.ToArray());
                }
                else
                {
                    CapLoop(positions, normals, triangles, loop);
                    stats.CappedLoops++;
                }
            }
        }

        /// <summary>
        /// Counts how many triangles use each undirected edge; A and B keep the direction in which
        /// the edge was first seen, and self-edges are ignored.
        /// </summary>
        static void AddEdge(Dictionary<long, EdgeRecord> edges, int a, int b)
        {
            if (a == b)
                return;
            var min = Mathf.Min(a, b);
            var max = Mathf.Max(a, b);
            var key = EdgeKey(min, max);
            EdgeRecord record;
            if (edges.TryGetValue(key, out record))
            {
                // EdgeRecord is a struct, so the copy with its raised count must be written back
                // to the dictionary.
                record.Count++;
                edges[key] = record;
            }
            else
            {
                edges.Add(key, new EdgeRecord { A = a, B = b, Count = 1 });
            }
        }

        /// <summary>
        /// Keeps an undirected neighbour list without duplicates; a vertex on a simple loop gets
        /// exactly two entries.
        /// </summary>
        static void AddAdjacency(Dictionary<int, List<int>> adjacency, int from, int to)
        {
            List<int> list;
            if (!adjacency.TryGetValue(from, out list))
            {
                list = new List<int>(2);
                adjacency.Add(from, list);
            }
            if (!list.Contains(to))
                list.Add(to);
        }

        static long EdgeKey(int a, int b)
        {
            var min = Mathf.Min(a, b); var max = Mathf.Max(a, b);
            // The smaller index fills the high 32 bits and the larger the low 32, so (3,5) and
            // (5,3) both give 12884901893; the uint cast stops a sign extension from spilling into
            // the high half.
            return ((long)min << 32) | (uint)max;
        }

        /// <summary>
        /// Each pass reads positions from a snapshot taken before that pass, so updates within a
        /// pass do not feed into each other. With neighbours at x = 0 and x = 2, a vertex at 1.5
        /// moves to 1.5 × 0.8 + 2 × 0.1 = 1.4; normals are not changed.
        /// </summary>
        static void SmoothLoop(List<Vector3> positions, List<int> loop)
        {
            var count = loop.Count;
            if (count < 3)
                return;
            var scratch = new Vector3[count];
            for (var iteration = 0; iteration < SmoothingIterations; iteration++)
            {
                for (var i = 0; i < count; i++)
                    scratch[i] = positions[loop[i]];

                for (var i = 0; i < count; i++)
                {
                    var previous = scratch[(i - 1 + count) % count];
                    var next = scratch[(i + 1) % count];
                    positions[loop[i]] = scratch[i] * (1f - SmoothingLambda)
                        + (previous + next) * (SmoothingLambda * 0.5f);
                }
            }
        }

        /// <summary>
        /// Caps a closed loop with a fan of triangles from its centroid: a 6-vertex loop adds one
        /// vertex and six triangles.
        /// </summary>
        static void CapLoop(List<Vector3> positions, List<Vector3> normals, List<int> triangles, List<int> loop)
        {
            if (loop.Count < 3)
                return;

            var normal = Vector3.zero;
            var center = Vector3.zero;
            for (var i = 0; i < loop.Count; i++)
            {
                // The summed vertex normals serve as the outward reference the cap's winding must
                // agree with.
                normal += normals[loop[i]];
                center += positions[loop[i]];
            }
            center /= loop.Count;

            var faceNormal = NewellNormal(positions, loop);
            if (faceNormal.sqrMagnitude < 1e-10f)
                faceNormal = normal.sqrMagnitude > 1e-10f ? normal.normalized : Vector3.up;
            // If the loop's winding faces against that reference, the loop is reversed in place,
            // which also changes the caller's list.
            if (Vector3.Dot(faceNormal, normal) < 0f)
                loop.Reverse();

            var centerIndex = positions.Count;
            positions.Add(center);
            // The new centre vertex takes the reference direction when it is usable, otherwise the
            // face normal.
            normals.Add(normal.sqrMagnitude > 1e-10f ? normal.normalized : faceNormal.normalized);
            for (var i = 0; i < loop.Count; i++)
            {
                var next = (i + 1) % loop.Count;
                triangles.Add(centerIndex);
                triangles.Add(loop[i]);
                triangles.Add(loop[next]);
            }
        }

        /// <summary>
        /// Returns an unnormalized normal whose length is twice the area for a planar loop. For the
        /// counter-clockwise unit square (0,0,0), (1,0,0), (1,1,0), (0,1,0) it gives (0,0,2); it
        /// still gives a stable direction for a slightly non-planar loop.
        /// </summary>
        static Vector3 NewellNormal(List<Vector3> positions, List<int> loop)
        {
            var normal = Vector3.zero;
            for (var i = 0; i < loop.Count; i++)
            {
                var current = positions[loop[i]];
                var next = positions[loop[(i + 1) % loop.Count]];
                normal.x += (current.y - next.y) * (current.z + next.z);
                normal.y += (current.z - next.z) * (current.x + next.x);
                normal.z += (current.x - next.x) * (current.y + next.y);
            }
            return normal;
        }

        /// <summary>
        /// Count is the number of triangles using the edge; a boundary edge has exactly 1.
        /// </summary>
        struct EdgeRecord
        {
            internal int A;
            internal int B;
            internal int Count;
        }

        /// <summary>
        /// Parallel position and normal lists, with Triangles holding indices into both.
        /// </summary>
        struct WeldResult
        {
            internal List<Vector3> Positions;
            internal List<Vector3> Normals;
            internal List<int> Triangles;
        }
    }

    /// <summary>
    /// Caches finished envelope meshes. The key is built from the part's
    /// name, its transform relative to the root, its visible meshes and the
    /// layout of all scene parts, so changed geometry gets a new key.
    /// </summary>
    internal static class CamoNetGeometryCache
    {
        /// <summary>
        /// When the cache is full and a new key arrives, every entry is dropped at once.
        /// </summary>
        const int MaxEntries = 256;
        static readonly Dictionary<string, CamoNetMeshData> Cache = new Dictionary<string, CamoNetMeshData>();

        /// <summary>
        /// The key is rebuilt on every call, so a lookup still walks the part's meshes and the
        /// scene parts.
        /// </summary>
        internal static bool TryGet(Part part, out CamoNetMeshData data)
        {
            data = null;
            var key = BuildKey(part);
            return key != null && Cache.TryGetValue(key, out data);
        }

        internal static void Store(Part part, CamoNetMeshData data)
        {
            if (data == null)
                return;
            var key = BuildKey(part);
            if (key == null)
                return;
            // Replacing an existing key never triggers a clear.
            if (Cache.Count >= MaxEntries && !Cache.ContainsKey(key))
            {
                // Simple bound; an evicted part is just rebuilt.
                CamoNetLog.Info("geometry cache reached " + MaxEntries + " entries; clearing.");
                Cache.Clear();
            }
            Cache[key] = data;
        }

        static string BuildKey(Part part)
        {
            if (part == null)
                return null;
            var builder = new System.Text.StringBuilder(1024);
            // A fixed prefix keeps keys built under one scheme from matching keys built under
            // another.
            builder.Append("net-geometry-v").Append(1).Append('|');
            builder.Append(part.partName ?? part.name).Append('|');
            var root = GetRootTransform(part);
            var partToRoot = root != null
                ? root.worldToLocalMatrix * part.transform.localToWorldMatrix
                : part.transform.localToWorldMatrix;
            // Three decimal places mean a change below 0.0005 in any matrix entry does not change
            // the key.
            AppendMatrix(builder, partToRoot);

            var meshKeys = new List<string>();
            foreach (var filter in part.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter == null || filter.sharedMesh == null || (filter.name != null && filter.name.StartsWith("CamoNet_", StringComparison.Ordinal)))
                    continue;
                // Filters whose nearest Part is a different part are skipped, so a child part's
                // meshes stay out of this part's key.
                if (filter.GetComponentInParent<Part>() != part)
                    continue;
                var renderer = filter.GetComponent<MeshRenderer>();
                // Hidden or disabled renderers are left out, so showing or hiding one changes the
                // key.
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                    continue;
                var mesh = filter.sharedMesh;
                var triangles = -1;
                // The triangle count is read only from readable meshes; otherwise it stays -1.
                if (mesh.isReadable)
                    try { triangles = mesh.triangles.Length; } catch (Exception) { triangles = -1; }
                var matrix = part.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                meshKeys.Add((filter.name ?? string.Empty) + "|" + (mesh.name ?? string.Empty) + "|" + mesh.vertexCount + "|" + triangles + "|" + MatrixToString(matrix));
            }
            // Sorting makes the key independent of the order in which components are found.
            meshKeys.Sort(StringComparer.Ordinal);
            builder.Append("meshes:");
            for (var i = 0; i < meshKeys.Count; i++)
                builder.Append(meshKeys[i]).Append(';');

            // Every part returned here adds its name and its transform relative to the root, so
            // moving any of them gives a new key.
            var parts = CamoNetCoverage.GetSceneParts();
            var layoutKeys = new List<string>(parts.Count);
            for (var i = 0; i < parts.Count; i++)
            {
                var other = parts[i];
                if (other == null)
                    continue;
                var matrix = root != null ? root.worldToLocalMatrix * other.transform.localToWorldMatrix : other.transform.localToWorldMatrix;
                layoutKeys.Add((other.partName ?? other.name) + "|" + MatrixToString(matrix));
            }
            layoutKeys.Sort(StringComparer.Ordinal);
            builder.Append("layout:");
            for (var i = 0; i < layoutKeys.Count; i++)
                builder.Append(layoutKeys[i]).Append(';');
            return builder.ToString();
        }

        /// <summary>
        /// Returns the editor's root part, the vessel root in flight (the part's own vessel, else
        /// the active one), or the hierarchy root.
        /// </summary>
        static Transform GetRootTransform(Part part)
        {
            if (HighLogic.LoadedSceneIsEditor)
            {
                if (EditorLogic.RootPart != null)
                    return EditorLogic.RootPart.transform;
            }
            else if (HighLogic.LoadedSceneIsFlight)
            {
                var vessel = part.vessel ?? FlightGlobals.ActiveVessel;
                if (vessel != null && vessel.rootPart != null)
                    return vessel.rootPart.transform;
            }
            return part.transform.root;
        }

        static string MatrixToString(Matrix4x4 matrix)
        {
            var builder = new System.Text.StringBuilder(160);
            AppendMatrix(builder, matrix);
            return builder.ToString();
        }

        /// <summary>
        /// Writes all 16 entries in row-major order with invariant culture, so the decimal point is
        /// the same under every locale; the last entry ends with '|'.
        /// </summary>
        static void AppendMatrix(System.Text.StringBuilder builder, Matrix4x4 matrix)
        {
            builder.Append(matrix.m00.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            builder.Append(matrix.m01.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            builder.Append(matrix.m02.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            builder.Append(matrix.m03.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            builder.Append(matrix.m10.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            builder.Append(matrix.m11.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            builder.Append(matrix.m12.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            builder.Append(matrix.m13.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            builder.Append(matrix.m20.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            builder.Append(matrix.m21.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            builder.Append(matrix.m22.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            builder.Append(matrix.m23.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            builder.Append(matrix.m30.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            builder.Append(matrix.m31.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            builder.Append(matrix.m32.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            builder.Append(matrix.m33.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)).Append('|');
        }
    }

    /// <summary>
    /// A leaf-envelope candidate mesh.
    /// </summary>
    internal sealed class CamoNetLeafMeshData
    {
        internal Vector3[] Vertices;
        internal Vector3[] Normals;
        internal Color32[] Colors;
        internal Vector2[] Uvs;
        internal int[] Triangles;
        internal Vector3[] Anchors;
        internal int[] LeafStarts;
        internal int[] LeafCounts;
    }
}
