/*
 * Scatters small leaf meshes over a net surface and merges them into one combined mesh. Build
 * walks each surface triangle and picks a leaf count from its area and the density. It places that
 * many random points inside the triangle, and AddCollarLeaves then adds a fringe of smaller leaves
 * just outside each open boundary loop. Both paths pass each point to AddLeaf, which colours it,
 * picks a random tilted frame, and emits either a seven-vertex tented shape or a polygon outline
 * that AddPolygonLeaf triangulates. Every leaf appends to shared vertex, normal, colour, UV, index
 * and bookkeeping lists. One System.Random seeded from the parameters drives every choice, so
 * identical inputs and seed reproduce the same leaves only while the order of random draws is
 * unchanged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CamoNet
{
    internal static class CamoNetLeafBuilder
    {
        /// <summary>
        /// Vertex count of the default tented leaf: six rim points plus the ridge hub. Polygon
        /// shapes record their own per-leaf counts in leafCounts instead.
        /// </summary>
        internal const int VerticesPerLeaf = 7;
        /// <summary>
        /// Base leaf length range before size scaling; AddLeaf draws uniformly between this and
        /// MaxLeafLength.
        /// </summary>
        private const float MinLeafLength = 0.12f;
        private const float MaxLeafLength = 0.26f;
        /// <summary>
        /// Default width as a fraction of length; most leaf types replace the width with a fixed
        /// ratio of their own.
        /// </summary>
        private const float MinLeafWidthRatio = 0.42f;
        private const float MaxLeafWidthRatio = 0.62f;
        /// <summary>
        /// Base distance a leaf centre is lifted along the surface normal; RandomLift adds up to
        /// this much more, and both scale with the clamped sizeCompensation.
        /// </summary>
        private const float SurfaceLift = 0.012f;
        private const float RandomLift = 0.008f;
        /// <summary>
        /// Largest offset along each of the two tangent axes added to the unit normal before
        /// renormalising, which is about 13 degrees of tilt per axis.
        /// </summary>
        private const float TiltAmount = 0.24f;
        /// <summary>
        /// Height of the ridge hub above the lifted centre, as a fraction of leaf width.
        /// </summary>
        private const float RidgeDepth = 0.34f;
        /// <summary>
        /// Every leaf point must end at least this far above its surface point along the surface
        /// normal; a leaf sitting lower is raised by the shortfall.
        /// </summary>
        private const float MinimumOutsideHeight = 0.004f;

        /// <summary>
        /// Returns null when there is no triangle, no parameters, or a density at or below 0.01,
        /// and also when no leaf triangle was produced. sizeCompensation scales leaf size and lift,
        /// and densityCompensation scales the per-area density. With useWorldArea set, worldMatrix
        /// maps local vertices so that area is measured in world space.
        /// </summary>
        internal static CamoNetLeafMeshData Build(CamoNetMeshData surface, CamoNetParameters parameters, Texture2D texture, float sizeCompensation = 1f, float densityCompensation = 1f, bool useWorldArea = false, Matrix4x4 worldMatrix = default(Matrix4x4))
        {
            if (surface == null || surface.Triangles == null || surface.Triangles.Length < 3 || parameters == null || parameters.Density <= 0.01f)
            {
                return null;
            }

            // Seed 0 is mapped to 1 and any other seed is used as is, so a given seed and surface
            // reproduce the same leaves.
            int seed = parameters.Seed == 0 ? 1 : parameters.Seed;
            System.Random random = new System.Random(seed);
            List<Vector3> vertices = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            List<Color32> colors = new List<Color32>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> triangles = new List<int>();
            List<Vector3> anchors = new List<Vector3>();
            // For each leaf, leafStarts holds its first vertex and leafCounts its vertex count in
            // the combined lists; anchors holds one point per leaf in the same order.
            List<int> leafStarts = new List<int>();
            List<int> leafCounts = new List<int>();
            int triangleCount = surface.Triangles.Length / 3;
            // UVs are divided by Tiling, floored at 0.01 so the division stays finite; Tiling 2
            // turns a surface UV of 0.8 into 0.4 before texture sampling.
            float uvTile = Mathf.Max(0.01f, parameters.Tiling);
            // Leaves per unit area, clamped to between 0 and 1e9.
            float perSquareMeter = Mathf.Min(1e+09f, Mathf.Max(0f, parameters.Density * densityCompensation));
            // Passed to AddLeaf as a multiplier on leaf size and lift; it stays 1 in this method.
            float surfaceScale = 1f;
            // Without exactly one UV per vertex, every leaf samples the texture at UV zero.
            bool hasUv = surface.Uvs != null && surface.Uvs.Length == surface.Vertices.Length;
            int leafCount = 0;

            for (int i = 0; i < triangleCount; i++)
            {
                int v0 = surface.Triangles[i * 3];
                int v1 = surface.Triangles[i * 3 + 1];
                int v2 = surface.Triangles[i * 3 + 2];
                Vector3 p0 = surface.Vertices[v0];
                Vector3 p1 = surface.Vertices[v1];
                Vector3 p2 = surface.Vertices[v2];
                // Half the cross product's length is the triangle area. Triangles under 1e-7 are
                // skipped, so zero-area slivers never yield leaves or a zero normal.
                Vector3 cross = Vector3.Cross(p1 - p0, p2 - p0);
                float area = cross.magnitude * 0.5f;
                if (area < 0.0000001f)
                {
                    continue;
                }

                Vector3 triangleNormal = cross.normalized;
                float requested = area * perSquareMeter;
                // In world mode the area is measured after worldMatrix, and the count multiplies
                // it by Density directly rather than by perSquareMeter.
                if (useWorldArea)
                {
                    Vector3 w0 = worldMatrix.MultiplyPoint3x4(p0), w1 = worldMatrix.MultiplyPoint3x4(p1), w2 = worldMatrix.MultiplyPoint3x4(p2);
                    requested = Vector3.Cross(w1 - w0, w2 - w0).magnitude * 0.5f * parameters.Density;
                }
                // Stochastic rounding keeps the expected count equal to requested: 2.3 gives two
                // leaves, plus a third with probability 0.3.
                int count = Mathf.FloorToInt(requested);
                if (random.NextDouble() < requested - count)
                {
                    count++;
                }
                if (count <= 0)
                {
                    continue;
                }

                // Corner normals and tiled UVs are read only once a triangle is given at least one
                // leaf.
                Vector3 n0 = surface.Normals[v0];
                Vector3 n1 = surface.Normals[v1];
                Vector3 n2 = surface.Normals[v2];
                Vector2 uv0 = hasUv ? surface.Uvs[v0] / uvTile : Vector2.zero;
                Vector2 uv1 = hasUv ? surface.Uvs[v1] / uvTile : Vector2.zero;
                Vector2 uv2 = hasUv ? surface.Uvs[v2] / uvTile : Vector2.zero;
                for (int j = 0; j < count; j++)
                {
                    // Square-root barycentric sampling spreads points uniformly over the triangle.
                    // For example, rawU 0.25 and rawV 0.5 give sqrtU 0.5 and weights 0.5, 0.25 and
                    // 0.25; the weights always sum to 1.
                    double rawU = random.NextDouble();
                    double rawV = random.NextDouble();
                    float sqrtU = Mathf.Sqrt((float)rawU);
                    float w0 = 1f - sqrtU;
                    float w1 = sqrtU * (1f - (float)rawV);
                    float w2 = sqrtU * (float)rawV;
                    Vector3 point = p0 * w0 + p1 * w1 + p2 * w2;
                    Vector3 normal = n0 * w0 + n1 * w1 + n2 * w2;
                    // Interpolated normals that cancel out fall back to the flat triangle normal.
                    normal = normal.sqrMagnitude > 0.00000001f ? normal.normalized : triangleNormal;
                    Vector2 uv = uv0 * w0 + uv1 * w1 + uv2 * w2;
                    // Body leaves use full size (sizeScale 1), while collar leaves use 0.7.
                    AddLeaf(vertices, normals, colors, uvs, triangles, point, normal, uv, parameters, texture, random, 1f, surfaceScale, sizeCompensation, anchors, leafStarts, leafCounts);
                    leafCount++;
                }
            }

            // Collar leaves draw from the same random sequence after all body leaves, so any
            // change in the body leaf count shifts every collar leaf.
            int collarLeaves = AddCollarLeaves(surface, parameters, texture, random, vertices, normals, colors, uvs, triangles, surfaceScale, sizeCompensation, densityCompensation, anchors, leafStarts, leafCounts);
            // Checked after the collar, so a surface whose only leaves are collar leaves still
            // returns a result.
            if (triangles.Count < 3)
            {
                return null;
            }

            CamoNetLeafMeshData result = new CamoNetLeafMeshData
            {
                Vertices = vertices.ToArray(),
                Normals = normals.ToArray(),
                Colors = colors.ToArray(),
                Uvs = uvs.ToArray(),
                Triangles = triangles.ToArray(),
                Anchors = anchors.ToArray(),
                LeafStarts = leafStarts.ToArray(),
                LeafCounts = leafCounts.ToArray()
            };
            CamoNetLog.Info("leaves built: body=" + leafCount + ", collar=" + collarLeaves + ", total=" + (leafCount + collarLeaves) + ", density=" + perSquareMeter.ToString("0") + "/m2, seed=" + seed);
            return result;
        }

        /// <summary>
        /// Lines each open boundary loop with leaves pushed outward past the edge and returns how
        /// many it added. Loops that are null or have fewer than three vertices are skipped.
        /// </summary>
        private static int AddCollarLeaves(CamoNetMeshData surface, CamoNetParameters parameters, Texture2D texture, System.Random random, List<Vector3> vertices, List<Vector3> normals, List<Color32> colors, List<Vector2> uvs, List<int> triangles, float surfaceScale, float sizeCompensation, float densityCompensation, List<Vector3> anchors, List<int> leafStarts, List<int> leafCounts)
        {
            if (surface.OpenBoundaryLoops == null || surface.OpenBoundaryLoops.Count == 0)
            {
                return 0;
            }

            float perSquareMeter = Mathf.Min(1e+09f, Mathf.Max(0f, parameters.Density * densityCompensation));
            float uvTile = Mathf.Max(0.01f, parameters.Tiling);
            bool hasUv = surface.Uvs != null && surface.Uvs.Length == surface.Vertices.Length;
            int count = 0;

            for (int loopIndex = 0; loopIndex < surface.OpenBoundaryLoops.Count; loopIndex++)
            {
                int[] loop = surface.OpenBoundaryLoops[loopIndex];
                if (loop == null || loop.Length < 3)
                {
                    continue;
                }

                // The loop's vertex centroid defines outward: each collar leaf is pushed away from
                // it.
                Vector3 center = Vector3.zero;
                for (int i = 0; i < loop.Length; i++)
                {
                    center += surface.Vertices[loop[i]];
                }
                center /= loop.Length;

                for (int i = 0; i < loop.Length; i++)
                {
                    int aIndex = loop[i];
                    int bIndex = loop[(i + 1) % loop.Length];
                    Vector3 a = surface.Vertices[aIndex];
                    Vector3 b = surface.Vertices[bIndex];
                    Vector3 delta = b - a;
                    float edgeLength = delta.magnitude;
                    // Near-zero edges are skipped, so they add no leaves and cause no division by
                    // a tiny length.
                    if (edgeLength < 0.0001f)
                    {
                        continue;
                    }

                    // Segments per unit of edge length rise linearly from 2 to 10 as density goes
                    // from 0 to 600, and Mathf.Lerp clamps above that. At density 300, a 0.5-long
                    // edge gets ceil(0.5 × 6) = 3 segments.
                    int segments = Mathf.CeilToInt(edgeLength * Mathf.Lerp(2f, 10f, perSquareMeter / 600f));
                    segments = Mathf.Max(1, segments);
                    Vector3 normalA = surface.Normals[aIndex];
                    Vector3 normalB = surface.Normals[bIndex];
                    Vector2 uvA = hasUv ? surface.Uvs[aIndex] / uvTile : Vector2.zero;
                    Vector2 uvB = hasUv ? surface.Uvs[bIndex] / uvTile : Vector2.zero;
                    for (int segment = 0; segment < segments; segment++)
                    {
                        // One leaf per segment, at a random spot inside that segment's slice of
                        // the edge; with three segments, segment 1 lands between 1/3 and 2/3 of
                        // the way along.
                        float amount = (segment + (float)random.NextDouble()) / segments;
                        Vector3 point = Vector3.Lerp(a, b, amount);
                        Vector3 normal = Vector3.Lerp(normalA, normalB, amount);
                        normal = normal.sqrMagnitude > 0.00000001f ? normal.normalized : Vector3.up;
                        Vector2 uv = Vector2.Lerp(uvA, uvB, amount);
                        // The centre-to-point vector is flattened into the tangent plane, so
                        // leaves move sideways off the rim rather than along the normal.
                        Vector3 outward = point - center;
                        outward -= normal * Vector3.Dot(outward, normal);
                        if (outward.sqrMagnitude < 0.00000001f)
                        {
                            // When flattening leaves almost nothing, normal × up is tried, then
                            // world right.
                            outward = Vector3.Cross(normal, Vector3.up);
                            if (outward.sqrMagnitude < 0.00000001f)
                            {
                                outward = Vector3.right;
                            }
                        }
                        outward.Normalize();
                        // The leaf sits 0.01 to 0.2 units beyond the edge, and this outside point
                        // also becomes its anchor.
                        Vector3 outsidePoint = point + outward * RandomRange(random, 0.01f, 0.2f);
                        AddLeaf(vertices, normals, colors, uvs, triangles, outsidePoint, normal, uv, parameters, texture, random, 0.7f, surfaceScale, sizeCompensation, anchors, leafStarts, leafCounts);
                        count++;
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Appends one leaf around center and records its anchor, first vertex and vertex count.
        /// Random draws come in a fixed order: palette colour when that mode is on, then heading,
        /// two tilts, length, width ratio, and lift.
        /// </summary>
        private static void AddLeaf(List<Vector3> vertices, List<Vector3> normals, List<Color32> colors, List<Vector2> uvs, List<int> triangles, Vector3 center, Vector3 normal, Vector2 uv, CamoNetParameters parameters, Texture2D texture, System.Random random, float sizeScale, float surfaceScale, float sizeCompensation, List<Vector3> anchors, List<int> leafStarts, List<int> leafCounts)
        {
            // The anchor is the unlifted placement point, so for collar leaves it already lies
            // outside the edge.
            anchors.Add(center);
            Color color;
            // LeafOriginalColor picks from the palette for LeafColor. Otherwise the texture at the
            // leaf's UV is tinted by BaseR, BaseG and BaseB as 0..255 factors, then passed through
            // the hue, saturation, brightness and contrast adjustment.
            if (parameters.LeafOriginalColor)
            {
                color = CamoNetLeafPalette.GetColor(parameters.LeafColor, random);
            }
            else
            {
                Color sample = CamoNetTextureSampler.Sample(texture, uv);
                color = CamoNetColorMath.Adjust(new Color(sample.r * parameters.BaseR / 255f, sample.g * parameters.BaseG / 255f, sample.b * parameters.BaseB / 255f, 1f), parameters.Hue, parameters.Saturation, parameters.Brightness, parameters.Contrast);
            }

            // Alpha is forced opaque whichever branch chose the colour.
            color.a = 1f;
            Color32 vertexColor = color;
            // Builds a tangent frame from the surface normal. When the normal is nearly parallel
            // to world up the cross product vanishes, so world right is used instead.
            Vector3 axis0 = Vector3.Cross(normal, Vector3.up);
            if (axis0.sqrMagnitude < 0.000001f)
            {
                axis0 = Vector3.Cross(normal, Vector3.right);
            }
            axis0.Normalize();
            Vector3 axis1 = Vector3.Cross(normal, axis0).normalized;
            // Random heading in the tangent plane, from 0 to 2π.
            float angle = (float)random.NextDouble() * Mathf.PI * 2f;
            Vector3 tangent = axis0 * Mathf.Cos(angle) + axis1 * Mathf.Sin(angle);
            Vector3 leafNormal = (normal + axis0 * RandomRange(random, -TiltAmount, TiltAmount) + axis1 * RandomRange(random, -TiltAmount, TiltAmount)).normalized;
            // The random heading is re-projected onto the tilted leaf plane so tangent,
            // sideAxis and leafNormal stay mutually perpendicular.
            tangent -= leafNormal * Vector3.Dot(tangent, leafNormal);
            // If the heading lies along the tilted normal, axis0 serves as the heading.
            if (tangent.sqrMagnitude < 0.000001f)
            {
                tangent = axis0;
            }
            tangent.Normalize();
            Vector3 sideAxis = Vector3.Cross(leafNormal, tangent).normalized;
            // LeafScale is clamped to 0.5..2 and sizeCompensation to 0.05..20. With a length draw
            // of 0.2, scale 1 and the collar sizeScale of 0.7, length is 0.14 and width falls
            // between 0.059 and 0.087.
            float scale = Mathf.Clamp(parameters.LeafScale, 0.5f, 2f);
            float compensation = Mathf.Clamp(sizeCompensation, 0.05f, 20f);
            float length = RandomRange(random, MinLeafLength, MaxLeafLength) * sizeScale * scale * surfaceScale * compensation;
            // This width-ratio draw happens even for types that overwrite width, so every type
            // consumes the same number of random values.
            float width = length * RandomRange(random, MinLeafWidthRatio, MaxLeafWidthRatio);
            float widestOffset = 0.12f;
            float baseOffset = -0.24f;
            float baseWidth = 0.72f;
            float tipScale = 1f;
            float sideShift = 0f;
            // Each type stretches the length and sets its own outline parameters. widestOffset,
            // baseOffset and tipScale are fractions of half the length along the tangent,
            // baseWidth is a fraction of half the width, and sideShift bends the tip sideways.
            // Types not listed keep the defaults.
            switch (parameters.LeafType)
            {
                case CamoNetLeafType.GrassBlade:
                    length *= 1.35f;
                    width = length * 0.11f;
                    sideShift = 0.22f;
                    break;
                case CamoNetLeafType.PineNeedle:
                    length *= 1.1f;
                    width = length * 0.055f;
                    sideShift = 0.1f;
                    break;
                case CamoNetLeafType.Fern:
                    length *= 1.25f;
                    width = length * 0.13f;
                    widestOffset = 0.38f;
                    baseOffset = -0.3f;
                    sideShift = 0.18f;
                    break;
                case CamoNetLeafType.Round:
                    length *= 0.78f;
                    width = length * 0.95f;
                    widestOffset = 0.2f;
                    baseOffset = -0.2f;
                    baseWidth = 0.85f;
                    tipScale = 0.85f;
                    break;
                case CamoNetLeafType.Willow:
                    length *= 1.55f;
                    width = length * 0.085f;
                    widestOffset = 0.3f;
                    baseOffset = -0.35f;
                    sideShift = 0.35f;
                    break;
                case CamoNetLeafType.Oak:
                    width = length * 0.78f;
                    widestOffset = 0.3f;
                    baseOffset = -0.22f;
                    baseWidth = 0.62f;
                    break;
                case CamoNetLeafType.CamoStrip:
                    length *= 1.6f;
                    width = length * 0.12f;
                    widestOffset = 0.25f;
                    baseOffset = -0.4f;
                    sideShift = 0.12f;
                    break;
                case CamoNetLeafType.Palm:
                    length *= 1.45f;
                    width = length * 0.62f;
                    widestOffset = 0.28f;
                    baseOffset = -0.4f;
                    baseWidth = 0.3f;
                    sideShift = 0.2f;
                    break;
                case CamoNetLeafType.Moss:
                    length *= 0.45f;
                    width = length * 0.68f;
                    widestOffset = 0.15f;
                    baseOffset = -0.2f;
                    tipScale = 0.65f;
                    break;
                case CamoNetLeafType.Ginkgo:
                    length *= 0.95f;
                    width = length * 1.1f;
                    widestOffset = 0.62f;
                    baseOffset = 0.02f;
                    baseWidth = 0.3f;
                    tipScale = 0.55f;
                    break;
                case CamoNetLeafType.Maple:
                    width = length * 0.92f;
                    widestOffset = 0.36f;
                    baseOffset = -0.24f;
                    baseWidth = 0.48f;
                    tipScale = 0.95f;
                    break;
            }

            // Lift is the larger of MinimumOutsideHeight and the scaled SurfaceLift, plus a random
            // extra. With surfaceScale 1 and compensation 1 it ranges from 0.012 to 0.02.
            float longHalf = length * 0.5f;
            float sideHalf = width * 0.5f;
            float liftAmount = (Mathf.Max(MinimumOutsideHeight, SurfaceLift * Mathf.Max(0.45f, surfaceScale)) + RandomRange(random, 0f, RandomLift * Mathf.Max(0.45f, surfaceScale))) * compensation;
            Vector3 liftedCenter = center + normal * liftAmount;
            // sideShift moves the tip by its full amount and the widest points by 35 percent of
            // it, curving the leaf to one side.
            Vector3 sideOffset = sideShift > 0f ? sideAxis * (longHalf * sideShift) : Vector3.zero;
            Vector3 tip = liftedCenter + tangent * (longHalf * tipScale) + sideOffset;
            Vector3 right = liftedCenter + tangent * (longHalf * widestOffset) - sideAxis * sideHalf + sideOffset * 0.35f;
            Vector3 left = liftedCenter + tangent * (longHalf * widestOffset) + sideAxis * sideHalf + sideOffset * 0.35f;
            Vector3 baseRight = liftedCenter + tangent * (longHalf * baseOffset) - sideAxis * (sideHalf * baseWidth);
            Vector3 baseLeft = liftedCenter + tangent * (longHalf * baseOffset) + sideAxis * (sideHalf * baseWidth);
            Vector3 baseEnd = liftedCenter - tangent * longHalf;
            // The ridge rises along the surface normal, not the tilted leaf normal, and sits 4
            // percent of half-length toward the tip.
            Vector3 ridge = liftedCenter + normal * (width * RidgeDepth) + tangent * (longHalf * 0.04f);
            // Finds the height of the lowest rim point above the unlifted center along the surface
            // normal; tilt can put the base end below it. If the base end sits at -0.003, raise is
            // 0.004 + 0.003 = 0.007 and all seven points move up together.
            float lowestOffset = Mathf.Min(Vector3.Dot(tip - center, normal), Mathf.Min(Vector3.Dot(right - center, normal), Mathf.Min(Vector3.Dot(left - center, normal), Mathf.Min(Vector3.Dot(baseRight - center, normal), Mathf.Min(Vector3.Dot(baseLeft - center, normal), Vector3.Dot(baseEnd - center, normal))))));
            float raise = MinimumOutsideHeight - lowestOffset;
            if (raise > 0f)
            {
                Vector3 raiseVector = normal * raise;
                tip += raiseVector;
                right += raiseVector;
                left += raiseVector;
                baseRight += raiseVector;
                baseLeft += raiseVector;
                baseEnd += raiseVector;
                ridge += raiseVector;
            }

            // The points computed above feed only the default tented leaf. Each polygon type below
            // builds its outline from liftedCenter, and AddPolygonLeaf repeats the height check on
            // that outline.
            int firstVertex = vertices.Count;
            if (parameters.LeafType == CamoNetLeafType.CamoStrip)
            {
                // Ten outline points: five run down one side from -length/2 to +length/2,
                // alternating full and 0.62 half-width. Five more run back up the other side at
                // full and 0.58, so the outline walks once around a notched strip.
                List<Vector3> outline = new List<Vector3>(10);
                for (int i = 0; i < 5; i++)
                {
                    float u = ((i / 4f) - 0.5f) * length;
                    float v = i % 2 == 0 ? sideHalf : sideHalf * 0.62f;
                    outline.Add(liftedCenter + tangent * u - sideAxis * v);
                }
                for (int i = 4; i >= 0; i--)
                {
                    float u = ((i / 4f) - 0.5f) * length;
                    float v = i % 2 == 0 ? sideHalf : sideHalf * 0.58f;
                    outline.Add(liftedCenter + tangent * u + sideAxis * v);
                }
                // The unlifted center is passed as the surface point, so the height check measures
                // from the net rather than from the lifted centre.
                AddPolygonLeaf(vertices, normals, colors, uvs, triangles, liftedCenter, center, outline, leafNormal, normal, vertexColor, uv);
                leafStarts.Add(firstVertex);
                leafCounts.Add(vertices.Count - firstVertex);
                return;
            }

            if (parameters.LeafType == CamoNetLeafType.Ginkgo)
            {
                // outU scales by sideHalf along sideAxis and outV by longHalf along tangent.
                // Both arrays must be the same length, since outV is indexed by outU's count.
                float[] outU = new float[] { 0.9075f, 0.9383f, 0.9692f, 1.0f, 0.9332f, 0.8355f, 0.7121f, 0.6041f, 0.5167f, 0.4447f, 0.3779f, 0.3213f, 0.2751f, 0.2288f, 0.1825f, 0.1414f, 0.1003f, 0.0591f, 0.0129f, -0.054f, -0.0848f, -0.1208f, -0.1568f, -0.1877f, -0.2288f, -0.2699f, -0.3111f, -0.3676f, -0.4242f, -0.4961f, -0.5784f, -0.6555f, -0.7686f, -0.9023f, -0.9949f, -1.0f, -0.9229f, -0.8509f, -0.8098f, -0.8046f, -0.7635f, -0.7121f, -0.6504f, -0.5835f, -0.5064f, -0.4499f, -0.3985f, -0.3573f, -0.3008f, -0.2237f, -0.1877f, -0.1311f, -0.0797f, -0.0386f, 0.0129f, 0.0643f, 0.1157f, 0.1671f, 0.2134f, 0.2596f, 0.2853f, 0.347f, 0.4139f, 0.4653f, 0.527f, 0.5733f, 0.6195f, 0.6658f, 0.7224f, 0.7481f, 0.8355f, 0.8406f };
                float[] outV = new float[] { 0.2956f, 0.2134f, 0.126f, 0.0334f, -0.0386f, -0.0848f, -0.1054f, -0.1157f, -0.126f, -0.1362f, -0.1414f, -0.1465f, -0.1568f, -0.1671f, -0.1722f, -0.1877f, -0.1979f, -0.2237f, -0.8766f, -0.4807f, -0.2699f, -0.1979f, -0.1671f, -0.1362f, -0.126f, -0.1054f, -0.09f, -0.0848f, -0.0694f, -0.0591f, -0.0437f, -0.0129f, 0.0129f, 0.054f, 0.1208f, 0.2082f, 0.2956f, 0.3728f, 0.4396f, 0.5167f, 0.5784f, 0.635f, 0.6812f, 0.7172f, 0.7326f, 0.7584f, 0.7841f, 0.8252f, 0.8406f, 0.8046f, 0.8406f, 0.8406f, 0.8406f, 0.8663f, 0.8715f, 0.8663f, 0.8766f, 0.8663f, 0.8509f, 0.8252f, 0.7686f, 0.7738f, 0.7738f, 0.7532f, 0.7275f, 0.6864f, 0.6452f, 0.599f, 0.5527f, 0.491f, 0.4396f, 0.3676f };
                List<Vector3> outline = new List<Vector3>(outU.Length);
                for (int i = 0; i < outU.Length; i++)
                {
                    outline.Add(liftedCenter + sideAxis * (outU[i] * sideHalf) + tangent * (outV[i] * longHalf));
                }
                AddPolygonLeaf(vertices, normals, colors, uvs, triangles, liftedCenter, center, outline, leafNormal, normal, vertexColor, uv);
                leafStarts.Add(firstVertex);
                leafCounts.Add(vertices.Count - firstVertex);
                return;
            }

            if (parameters.LeafType == CamoNetLeafType.Maple)
            {
                // Same mapping as Ginkgo: outU is scaled by sideHalf along sideAxis and outV by
                // longHalf along tangent, and the two arrays must match in length.
                float[] outU = new float[] { 0.9539f, 0.8553f, 0.7697f, 0.6974f, 1f, 0.9342f, 0.8487f, 0.7434f, 0.6579f, 0.5987f, 0.5066f, 0.4276f, 0.4013f, 0.3224f, 0.2303f, 0.1645f, 0.1053f, 0.0461f, -0.0066f, -0.0592f, -0.1118f, -0.1776f, -0.2434f, -0.3158f, -0.4013f, -0.4276f, -0.5f, -0.5987f, -0.6842f, -0.7829f, -0.8816f, -1.0f, -0.6776f, -0.7632f, -0.8158f, -0.9211f, -0.9474f, -0.8816f, -0.9276f, -0.9211f, -0.9605f, -0.9803f, -0.4079f, -0.5066f, -0.5395f, -0.5658f, -0.4474f, -0.3487f, -0.2829f, -0.2961f, -0.2961f, -0.2171f, -0.1579f, -0.0921f, -0.0066f, 0.0724f, 0.1316f, 0.2039f, 0.2237f, 0.2237f, 0.2961f, 0.375f, 0.4605f, 0.5592f, 0.4737f, 0.3947f, 0.8553f, 0.8487f, 0.8421f, 0.875f, 0.8289f, 0.7961f };
                float[] outV = new float[] { -0.1645f, -0.2368f, -0.2961f, -0.3487f, -0.5263f, -0.5987f, -0.6579f, -0.6842f, -0.7171f, -0.7632f, -0.7763f, -0.7829f, -0.875f, -0.8618f, -0.8224f, -0.7961f, -0.7829f, -0.7632f, -0.7566f, -0.7434f, -0.7566f, -0.7829f, -0.8026f, -0.8224f, -0.8421f, -0.7632f, -0.7434f, -0.75f, -0.7303f, -0.7039f, -0.6645f, -0.625f, -0.4013f, -0.3618f, -0.3026f, -0.2434f, -0.1645f, -0.0855f, -0.0f, 0.0855f, 0.1842f, 0.2895f, 0.0658f, 0.1908f, 0.2895f, 0.3947f, 0.3618f, 0.3289f, 0.3158f, 0.4605f, 0.6382f, 0.6184f, 0.6908f, 0.8355f, 0.875f, 0.7566f, 0.625f, 0.6382f, 0.4803f, 0.3421f, 0.3618f, 0.3882f, 0.3947f, 0.4079f, 0.2434f, 0.1184f, 0.3355f, 0.2368f, 0.1447f, 0.0724f, -0.0132f, -0.0921f };
                List<Vector3> outline = new List<Vector3>(outU.Length);
                for (int i = 0; i < outU.Length; i++)
                {
                    outline.Add(liftedCenter + sideAxis * (outU[i] * sideHalf) + tangent * (outV[i] * longHalf));
                }
                AddPolygonLeaf(vertices, normals, colors, uvs, triangles, liftedCenter, center, outline, leafNormal, normal, vertexColor, uv);
                leafStarts.Add(firstVertex);
                leafCounts.Add(vertices.Count - firstVertex);
                return;
            }

            if (parameters.LeafType == CamoNetLeafType.Oak)
            {
                // Twelve points every 30 degrees around an ellipse with half-axes longHalf and
                // sideHalf; odd points are pulled in to 80 percent, giving a lobed rim.
                List<Vector3> outline = new List<Vector3>(12);
                for (int i = 0; i < 12; i++)
                {
                    float a = (i / 12f) * Mathf.PI * 2f;
                    float scaleFactor = i % 2 == 0 ? 1f : 0.8f;
                    outline.Add(liftedCenter + tangent * (Mathf.Cos(a) * longHalf * scaleFactor) + sideAxis * (Mathf.Sin(a) * sideHalf * scaleFactor));
                }
                AddPolygonLeaf(vertices, normals, colors, uvs, triangles, liftedCenter, center, outline, leafNormal, normal, vertexColor, uv);
                leafStarts.Add(firstVertex);
                leafCounts.Add(vertices.Count - firstVertex);
                return;
            }

            if (parameters.LeafType == CamoNetLeafType.Palm)
            {
                // The stalk, 0.8 half-lengths behind the centre, becomes the hub vertex. Thirteen
                // outline points sweep from -1.2 to 1.2 radians on an ellipse reaching 0.95 ×
                // length forward and 0.55 × width sideways.
                Vector3 stalk = liftedCenter - tangent * (longHalf * 0.8f);
                List<Vector3> outline = new List<Vector3>(13);
                for (int i = 0; i < 13; i++)
                {
                    float t = i / 12f;
                    float a = Mathf.Lerp(-1.2f, 1.2f, t);
                    outline.Add(stalk + tangent * (Mathf.Cos(a) * length * 0.95f) + sideAxis * (Mathf.Sin(a) * width * 0.55f));
                }
                AddPolygonLeaf(vertices, normals, colors, uvs, triangles, stalk, center, outline, leafNormal, normal, vertexColor, uv);
                leafStarts.Add(firstVertex);
                leafCounts.Add(vertices.Count - firstVertex);
                return;
            }

            if (parameters.LeafType == CamoNetLeafType.Fern)
            {
                // Fourteen points, seven per side from base to tip; the tip-end pair (i == 6) is
                // narrowed to 15 percent of half-width, so the outline tapers there.
                List<Vector3> outline = new List<Vector3>(14);
                for (int i = 0; i < 7; i++)
                {
                    float u = ((i / 6f) - 0.5f) * length;
                    float v = width * 0.5f * (i == 6 ? 0.15f : 1f);
                    outline.Add(liftedCenter + tangent * u - sideAxis * v);
                }
                for (int i = 6; i >= 0; i--)
                {
                    float u = ((i / 6f) - 0.5f) * length;
                    float v = width * 0.5f * (i == 6 ? 0.15f : 1f);
                    outline.Add(liftedCenter + tangent * u + sideAxis * v);
                }
                AddPolygonLeaf(vertices, normals, colors, uvs, triangles, liftedCenter, center, outline, leafNormal, normal, vertexColor, uv);
                leafStarts.Add(firstVertex);
                leafCounts.Add(vertices.Count - firstVertex);
                return;
            }

            // The rim order is tip, left, baseLeft, baseEnd, baseRight, right. The ridge at
            // index 6 is the hub of a six-triangle fan and sits width × 0.34 above the centre, so
            // the leaf is tented.
            AddLeafVertex(vertices, normals, colors, uvs, tip, leafNormal, normal, liftedCenter, vertexColor, uv);
            AddLeafVertex(vertices, normals, colors, uvs, left, leafNormal, normal, liftedCenter, vertexColor, uv);
            AddLeafVertex(vertices, normals, colors, uvs, baseLeft, leafNormal, normal, liftedCenter, vertexColor, uv);
            AddLeafVertex(vertices, normals, colors, uvs, baseEnd, leafNormal, normal, liftedCenter, vertexColor, uv);
            AddLeafVertex(vertices, normals, colors, uvs, baseRight, leafNormal, normal, liftedCenter, vertexColor, uv);
            AddLeafVertex(vertices, normals, colors, uvs, right, leafNormal, normal, liftedCenter, vertexColor, uv);
            vertices.Add(ridge); normals.Add(leafNormal); colors.Add(vertexColor); uvs.Add(uv);

            // AddLeafTriangle corrects each triangle's winding against leafNormal, so the argument
            // order here need not match it.
            AddLeafTriangle(triangles, vertices, firstVertex + 6, firstVertex, firstVertex + 1, leafNormal);
            AddLeafTriangle(triangles, vertices, firstVertex + 6, firstVertex + 1, firstVertex + 2, leafNormal);
            AddLeafTriangle(triangles, vertices, firstVertex + 6, firstVertex + 2, firstVertex + 3, leafNormal);
            AddLeafTriangle(triangles, vertices, firstVertex + 6, firstVertex + 3, firstVertex + 4, leafNormal);
            AddLeafTriangle(triangles, vertices, firstVertex + 6, firstVertex + 4, firstVertex + 5, leafNormal);
            AddLeafTriangle(triangles, vertices, firstVertex + 6, firstVertex + 5, firstVertex, leafNormal);
            // Records seven vertices for this leaf, matching VerticesPerLeaf.
            leafStarts.Add(firstVertex); leafCounts.Add(vertices.Count - firstVertex);
        }

        /// <summary>
        /// Emits a hub vertex at center, then one vertex per outline point, so outline point i
        /// becomes vertex firstVertex + 1 + i. The outline is then triangulated by ear clipping in
        /// the leaf plane. Outlines with fewer than three points add nothing, not even the hub, so
        /// the caller records a count of zero.
        /// </summary>
        private static void AddPolygonLeaf(List<Vector3> vertices, List<Vector3> normals, List<Color32> colors, List<Vector2> uvs, List<int> triangles, Vector3 center, Vector3 surfacePoint, List<Vector3> outline, Vector3 leafNormal, Vector3 netNormal, Color32 vertexColor, Vector2 uv)
        {
            if (outline == null || outline.Count < 3)
            {
                return;
            }
            // As with the default shape, if the tilt sinks the hub or any outline point below
            // MinimumOutsideHeight over the surface point, the whole leaf moves up by the
            // shortfall.
            float lowestOffset = Vector3.Dot(center - surfacePoint, netNormal);
            for (int i = 0; i < outline.Count; i++)
            {
                lowestOffset = Mathf.Min(lowestOffset, Vector3.Dot(outline[i] - surfacePoint, netNormal));
            }
            float raise = MinimumOutsideHeight - lowestOffset;
            if (raise > 0f)
            {
                // center is a local copy, but the outline points are shifted in the caller's list
                // itself.
                center += netNormal * raise;
                for (int i = 0; i < outline.Count; i++)
                {
                    outline[i] += netNormal * raise;
                }
            }
            // The hub is always added, so it counts toward the leaf's vertex total even when
            // clipping finishes without the fan below.
            int firstVertex = vertices.Count;
            AddLeafVertex(vertices, normals, colors, uvs, center, leafNormal, netNormal, center, vertexColor, uv);
            for (int i = 0; i < outline.Count; i++)
            {
                AddLeafVertex(vertices, normals, colors, uvs, outline[i], leafNormal, netNormal, center, vertexColor, uv);
            }

            // The first outline edge, flattened into the leaf plane, sets the 2D x axis; a
            // degenerate first edge falls back to world right.
            Vector3 axis0 = outline[1] - outline[0];
            axis0 -= leafNormal * Vector3.Dot(axis0, leafNormal);
            if (axis0.sqrMagnitude < 0.00000001f)
            {
                axis0 = Vector3.right;
            }
            axis0.Normalize();
            Vector3 axis1 = Vector3.Cross(leafNormal, axis0).normalized;
            List<Vector2> planar = new List<Vector2>(outline.Count);
            for (int i = 0; i < outline.Count; i++)
            {
                // Points are projected relative to outline[0]; the hub is not part of the 2D
                // polygon.
                Vector3 relative = outline[i] - outline[0];
                planar.Add(new Vector2(Vector3.Dot(relative, axis0), Vector3.Dot(relative, axis1)));
            }

            // The shoelace sum gives twice the signed area. A negative total means clockwise in
            // this frame, so the order is reversed to make convex corners test positive in Cross2.
            float signedArea = 0f;
            for (int i = 0; i < planar.Count; i++)
            {
                Vector2 current = planar[i];
                Vector2 next = planar[(i + 1) % planar.Count];
                signedArea += current.x * next.y - next.x * current.y;
            }
            List<int> order = new List<int>(outline.Count);
            for (int i = 0; i < outline.Count; i++)
            {
                order.Add(i);
            }
            if (signedArea < 0f)
            {
                order.Reverse();
            }

            // Ear clipping finds a convex corner whose triangle holds no other remaining point,
            // emits it, drops the corner and rescans from the start. Each pass removes one point,
            // safety caps the passes at n², and a pass that finds no ear ends the loop.
            int safety = 0;
            while (order.Count > 3 && safety++ < outline.Count * outline.Count)
            {
                bool removed = false;
                for (int index = 0; index < order.Count; index++)
                {
                    int previous = order[(index + order.Count - 1) % order.Count];
                    int current = order[index];
                    int next = order[(index + 1) % order.Count];
                    Vector2 a = planar[previous], b = planar[current], c = planar[next];
                    if (Cross2(a, b, c) <= 0.0000001f)
                    {
                        continue;
                    }
                    bool containsPoint = false;
                    for (int other = 0; other < order.Count; other++)
                    {
                        int candidate = order[other];
                        if (candidate != previous && candidate != current && candidate != next && PointInTriangle(planar[candidate], a, b, c))
                        {
                            containsPoint = true;
                            break;
                        }
                    }
                    if (!containsPoint)
                    {
                        AddLeafTriangle(triangles, vertices, firstVertex + 1 + previous, firstVertex + 1 + current, firstVertex + 1 + next, leafNormal);
                        order.RemoveAt(index);
                        removed = true;
                        break;
                    }
                }
                if (!removed)
                {
                    break;
                }
            }
            // When three points remain, one last triangle closes the polygon; this also covers a
            // three-point outline, which skips the loop entirely.
            if (order.Count == 3)
            {
                AddLeafTriangle(triangles, vertices, firstVertex + 1 + order[0], firstVertex + 1 + order[1], firstVertex + 1 + order[2], leafNormal);
                return;
            }
            // If clipping stalls with more than three points left, the remainder is fanned from
            // the hub vertex instead.
            for (int i = 0; i < order.Count; i++)
            {
                int current = order[i];
                int next = order[(i + 1) % order.Count];
                AddLeafTriangle(triangles, vertices, firstVertex, firstVertex + 1 + current, firstVertex + 1 + next, leafNormal);
            }
        }

        /// <summary>
        /// Returns twice the signed area of triangle abc, positive when a, b and c turn
        /// counter-clockwise. For a (0,0), b (1,0), c (0,1) it returns 1.
        /// </summary>
        private static float Cross2(Vector2 a, Vector2 b, Vector2 c)
        {
            return (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
        }

        /// <summary>
        /// Counts p as inside unless it lies strictly on opposite sides of two edges. Points on an
        /// edge or corner, within 1e-7, count as inside, and the test works for either winding.
        /// </summary>
        private static bool PointInTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float edgeAB = Cross2(a, b, p);
            float edgeBC = Cross2(b, c, p);
            float edgeCA = Cross2(c, a, p);
            bool negative = edgeAB < -0.0000001f || edgeBC < -0.0000001f || edgeCA < -0.0000001f;
            bool positive = edgeAB > 0.0000001f || edgeBC > 0.0000001f || edgeCA > 0.0000001f;
            return !(negative && positive);
        }

        private static void AddStem(List<Vector3> vertices, List<Vector3> normals, List<Color32> colors, List<Vector2> uvs, List<int> triangles, Vector3 basePoint, Vector3 tip, Vector3 sideAxis, float halfWidth, Vector3 leafNormal, Vector3 netNormal, Color32 vertexColor, Vector2 uv)
        {
            int firstVertex = vertices.Count;
            Vector3 b0 = basePoint - sideAxis * halfWidth;
            Vector3 b1 = basePoint + sideAxis * halfWidth;
            Vector3 t0 = tip + sideAxis * (halfWidth * 0.65f);
            Vector3 t1 = tip - sideAxis * (halfWidth * 0.65f);
            AddLeafVertex(vertices, normals, colors, uvs, b0, leafNormal, netNormal, basePoint, vertexColor, uv);
            AddLeafVertex(vertices, normals, colors, uvs, b1, leafNormal, netNormal, basePoint, vertexColor, uv);
            AddLeafVertex(vertices, normals, colors, uvs, t0, leafNormal, netNormal, basePoint, vertexColor, uv);
            AddLeafVertex(vertices, normals, colors, uvs, t1, leafNormal, netNormal, basePoint, vertexColor, uv);
            AddLeafTriangle(triangles, vertices, firstVertex, firstVertex + 1, firstVertex + 2, leafNormal);
            AddLeafTriangle(triangles, vertices, firstVertex, firstVertex + 2, firstVertex + 3, leafNormal);
        }

        /// <summary>
        /// Swaps b and c when the triangle's geometric normal points against outward, so every face
        /// fronts the outward side. A triangle with normal (0,0,-1) and outward (0,0,1) is emitted
        /// as a, c, b; a degenerate triangle with a zero dot product keeps its order.
        /// </summary>
        private static void AddLeafTriangle(List<int> triangles, List<Vector3> vertices, int a, int b, int c, Vector3 outward)
        {
            if (Vector3.Dot(Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]), outward) < 0f)
            {
                int swap = b;
                b = c;
                c = swap;
            }
            triangles.Add(a);
            triangles.Add(b);
            triangles.Add(c);
        }

        /// <summary>
        /// The shading normal blends the leaf normal with 0.28 of the in-plane direction away from
        /// center and 0.12 of the surface normal, giving a domed look. At the hub the radial part
        /// vanishes and falls back to the surface normal, so the hub gets leafNormal + 0.40 ×
        /// surfaceNormal, normalised.
        /// </summary>
        private static void AddLeafVertex(List<Vector3> vertices, List<Vector3> normals, List<Color32> colors, List<Vector2> uvs, Vector3 position, Vector3 leafNormal, Vector3 surfaceNormal, Vector3 center, Color32 color, Vector2 uv)
        {
            Vector3 radial = position - center;
            radial -= leafNormal * Vector3.Dot(radial, leafNormal);
            if (radial.sqrMagnitude < 0.00000001f)
            {
                radial = surfaceNormal;
            }
            radial.Normalize();
            Vector3 normal = (leafNormal + radial * 0.28f + surfaceNormal * 0.12f).normalized;
            vertices.Add(position); normals.Add(normal); colors.Add(color); uvs.Add(uv);
        }

        /// <summary>
        /// Returns a uniform float in [min, max), since NextDouble never returns 1; each call
        /// consumes one value from the shared sequence.
        /// </summary>
        private static float RandomRange(System.Random random, float min, float max)
        {
            return min + (float)random.NextDouble() * (max - min);
        }
    }
}
