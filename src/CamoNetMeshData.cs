/*
 * Gathers the visible, readable triangle meshes of one part into a single combined mesh expressed
 * in the local space of a given transform. For each contributing MeshFilter it records where that
 * filter's vertices and indices sit in the combined arrays, so ExtractSource can later cut one
 * filter back out. Capture rejects meshes by ownership, visibility, name, material and shader
 * hints, and readability. For the six gear parts listed by name it keeps only objects named
 * "base", and retries once without that rule if nothing remains. Transform re-maps a captured mesh
 * by a matrix, and ComputeBounds supplies the axis-aligned box stored with every result.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CamoNet
{
    /// <summary>
    /// Plain mesh container. TriangleCount is derived from the index array (three indices per
    /// triangle), and OpenBoundaryLoops starts empty and is not filled in this file.
    /// </summary>
    internal sealed class CamoNetMeshData
    {
        internal Vector3[] Vertices;
        internal Vector3[] Normals;
        internal Vector2[] Uvs;
        internal int[] Triangles;
        internal Bounds Bounds;
        internal int TriangleCount { get { return Triangles != null ? Triangles.Length / 3 : 0; } }
        internal List<int[]> OpenBoundaryLoops = new List<int[]>();
    }

    /// <summary>
    /// Locates one MeshFilter inside the combined arrays. VertexStart and VertexCount index
    /// Vertices and Normals. TriangleStart is an offset into the Triangles int array, not a
    /// triangle number, while TriangleCount counts whole triangles. ToSpace maps filter-local
    /// points into capture space.
    /// </summary>
    internal sealed class CamoNetSourceMesh
    {
        internal MeshFilter Filter;
        internal Mesh Mesh;
        internal Matrix4x4 ToSpace;
        internal int VertexStart;
        internal int VertexCount;
        internal int TriangleStart;
        internal int TriangleCount;
    }

    internal sealed class CamoNetPartMesh
    {
        internal Vector3[] Vertices;
        internal Vector3[] Normals;
        internal int[] Triangles;
        internal Bounds Bounds;
        internal List<CamoNetSourceMesh> Sources;
        internal int TriangleCount { get { return Triangles != null ? Triangles.Length / 3 : 0; } }

        internal static CamoNetPartMesh Capture(Part part, Transform space)
        {
            return Capture(part, space, true);
        }

        private static CamoNetPartMesh Capture(Part part, Transform space, bool useLandingGearAllowlist)
        {
            if (part == null) return null;
            List<Vector3> vertices = new List<Vector3>(4096);
            List<Vector3> normals = new List<Vector3>(4096);
            List<int> triangles = new List<int>(8192);
            List<CamoNetSourceMesh> sources = new List<CamoNetSourceMesh>();
            // Passing true includes inactive children, but those are then dropped by the
            // activeInHierarchy check below.
            MeshFilter[] filters = part.GetComponentsInChildren<MeshFilter>(true);
            // Without a space transform, vertices stay in world coordinates.
            Matrix4x4 worldToSpace = space != null ? space.worldToLocalMatrix : Matrix4x4.identity;
            int unreadable = 0, nonSolid = 0, landingGearFiltered = 0;
            // The gear allowlist applies only when enabled and the part's internal name is one of
            // the six gear names.
            bool landingGear = useLandingGearAllowlist && IsLyLandingGearPart(part);

            for (int i = 0; i < filters.Length; i++)
            {
                MeshFilter filter = filters[i];
                if (filter == null || filter.sharedMesh == null) continue;
                // Objects whose names start with "CamoNet_" are never captured.
                if (filter.name != null && filter.name.StartsWith("CamoNet_", System.StringComparison.Ordinal)) continue;
                Part owner = filter.GetComponentInParent<Part>();
                // A filter whose nearest Part ancestor is a nested child part belongs to that
                // part, so it is skipped here.
                if (owner != part) continue;
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                if (renderer == null || !renderer.enabled || !filter.gameObject.activeInHierarchy) continue;
                Mesh sourceMesh = filter.sharedMesh;
                // The checks run in a fixed order: allowlist, then non-solid, then readability. A
                // skipped mesh is therefore counted only under the first test it fails.
                if (landingGear && !IsLandingGearAllowedObject(filter.name) && !IsLandingGearAllowedObject(sourceMesh.name))
                {
                    landingGearFiltered++;
                    continue;
                }
                if (IsNonSolidMesh(filter, renderer, sourceMesh))
                {
                    nonSolid++;
                    continue;
                }
                if (!sourceMesh.isReadable)
                {
                    unreadable++;
                    continue;
                }
                Vector3[] localVertices;
                Vector3[] localNormals;
                int[] localTriangles;
                try
                {
                    localVertices = sourceMesh.vertices;
                    localNormals = sourceMesh.normals;
                    localTriangles = sourceMesh.triangles;
                }
                catch (System.Exception ex)
                {
                    CamoNetLog.Warn("Could not read mesh '" + sourceMesh.name + "': " + ex.Message);
                    continue;
                }
                // A mesh with fewer than 3 vertices or fewer than 3 indices cannot form a triangle
                // and is skipped.
                if (localVertices == null || localVertices.Length < 3 || localTriangles == null || localTriangles.Length < 3) continue;

                // Normals are transformed by the inverse transpose so they stay perpendicular
                // under non-uniform scale. A negative determinant means the matrix mirrors the
                // mesh. Swapping the second and third index of each triangle then restores the
                // original winding, so faces keep pointing the same way.
                Matrix4x4 toSpace = worldToSpace * filter.transform.localToWorldMatrix;
                Matrix4x4 normalMatrix = toSpace.inverse.transpose;
                bool flip = toSpace.determinant < 0f;
                // Every filter appends to the same shared arrays, so its indices are shifted by
                // the vertex count captured before it.
                int baseVertex = vertices.Count;
                int baseTri = triangles.Count;

                for (int v = 0; v < localVertices.Length; v++)
                {
                    vertices.Add(toSpace.MultiplyPoint3x4(localVertices[v]));
                    // Normals are used only when there is one per vertex. Otherwise, or when a
                    // transformed normal is near zero length, a zero vector is stored, which keeps
                    // Normals the same length as Vertices.
                    if (localNormals != null && localNormals.Length == localVertices.Length)
                    {
                        Vector3 n = normalMatrix.MultiplyVector(localNormals[v]);
                        normals.Add(n.sqrMagnitude > 1e-10f ? n.normalized : Vector3.zero);
                    }
                    else normals.Add(Vector3.zero);
                }
                // The t + 2 bound ignores trailing indices that do not form a full triangle, which
                // is why TriangleCount is computed from what was actually appended.
                for (int t = 0; t + 2 < localTriangles.Length; t += 3)
                {
                    triangles.Add(baseVertex + localTriangles[t]);
                    if (flip) { triangles.Add(baseVertex + localTriangles[t + 2]); triangles.Add(baseVertex + localTriangles[t + 1]); }
                    else { triangles.Add(baseVertex + localTriangles[t + 1]); triangles.Add(baseVertex + localTriangles[t + 2]); }
                }
                sources.Add(new CamoNetSourceMesh
                {
                    Filter = filter,
                    Mesh = sourceMesh,
                    ToSpace = toSpace,
                    VertexStart = baseVertex,
                    VertexCount = localVertices.Length,
                    TriangleStart = baseTri,
                    TriangleCount = (triangles.Count - baseTri) / 3
                });
            }
            // When nothing usable was captured, a gear part retries once with the allowlist
            // disabled; passing false prevents a second retry. Every other part yields null. The
            // skip counters are logged only when capture succeeds.
            if (triangles.Count < 3)
            {
                if (useLandingGearAllowlist && landingGear)
                {
                    CamoNetLog.Info("LY landing gear '" + part.partName + "' has no Base mesh; using all non-solid meshes.");
                    return Capture(part, space, false);
                }
                CamoNetLog.Warn("Part '" + part.partName + "' has no readable MeshFilter triangles for the net.");
                return null;
            }
            CamoNetPartMesh result = new CamoNetPartMesh();
            result.Vertices = vertices.ToArray();
            result.Normals = normals.ToArray();
            result.Triangles = triangles.ToArray();
            result.Sources = sources;
            result.Bounds = ComputeBounds(result.Vertices);
            if (unreadable > 0) CamoNetLog.Warn("Part '" + part.partName + "' skipped " + unreadable + " unreadable mesh(es).");
            if (nonSolid > 0) CamoNetLog.Info("Part '" + part.partName + "' skipped " + nonSolid + " light/transparent billboard mesh(es).");
            if (landingGearFiltered > 0) CamoNetLog.Info("LY landing gear '" + part.partName + "' skipped " + landingGearFiltered + " mesh(es) outside Base allowlist.");
            return result;
        }

        private static bool IsNonSolidMesh(MeshFilter filter, MeshRenderer renderer, Mesh mesh)
        {
            // A mesh counts as non-solid if its filter or mesh name matches, if any ancestor
            // transform name matches, or if any material's name or shader matches.
            if (IsNonSolidName(filter.name) || (mesh != null && IsNonSolidName(mesh.name))) return true;
            for (Transform current = filter.transform; current != null; current = current.parent)
            {
                if (IsNonSolidName(current.name)) return true;
            }
            Material[] materials = renderer.sharedMaterials;
            if (materials != null)
            {
                for (int i = 0; i < materials.Length; i++)
                {
                    Material material = materials[i];
                    if (material == null) continue;
                    if (IsNonSolidName(material.name) || IsNonSolidShader(material.shader)) return true;
                }
            }
            return false;
        }

        private static bool IsNonSolidName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // Uses a case-insensitive substring test, so a name such as "Cockpit_Window" matches
            // on "window".
            string normalized = name.Replace("∧", string.Empty).ToLowerInvariant();
            return normalized.Contains("billboard") || normalized.Contains("sprite") || normalized.Contains("emissive") ||
                   normalized.Contains("glow") || normalized.Contains("plume") || normalized.Contains("smoke") ||
                   normalized.Contains("exhaust") || normalized.Contains("glass") || normalized.Contains("window");
        }

        private static bool IsNonSolidShader(Shader shader)
        {
            if (shader == null || string.IsNullOrEmpty(shader.name)) return false;
            string name = shader.name.ToLowerInvariant();
            return name.Contains("particles") || name.Contains("additive") || name.Contains("alpha/unlit transparent") || name.Contains("alpha/translucent");
        }

        private static bool IsLyLandingGearPart(Part part)
        {
            if (part == null || part.partInfo == null) return false;
            string name = part.partInfo.name;
            return name == "GearFixed" || name == "GearFree" || name == "SmallGearBay" || name == "GearSmall" || name == "GearMedium" || name == "GearLarge";
        }

        private static bool IsLandingGearAllowedObject(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // Uses an exact match after trimming and lowercasing, so "BASE " qualifies but
            // "BaseMesh" does not.
            string normalized = name.Replace("∧", string.Empty).Trim().ToLowerInvariant();
            return normalized == "base";
        }

        /// <summary>
        /// Copies one source's ranges into standalone arrays and rebases its indices by subtracting
        /// VertexStart. For example, with VertexStart 100, index 105 becomes 5. The source must
        /// come from this same parent, or its ranges point at the wrong data. The result carries an
        /// empty Sources list.
        /// </summary>
        internal static CamoNetPartMesh ExtractSource(CamoNetPartMesh parent, CamoNetSourceMesh source)
        {
            if (parent == null || source == null || source.VertexCount < 3 || source.TriangleCount < 1) return null;
            Vector3[] vertices = new Vector3[source.VertexCount];
            Vector3[] normals = new Vector3[source.VertexCount];
            int[] triangles = new int[source.TriangleCount * 3];
            System.Array.Copy(parent.Vertices, source.VertexStart, vertices, 0, source.VertexCount);
            System.Array.Copy(parent.Normals, source.VertexStart, normals, 0, source.VertexCount);
            for (int i = 0; i < triangles.Length; i++) triangles[i] = parent.Triangles[source.TriangleStart + i] - source.VertexStart;
            return new CamoNetPartMesh { Vertices = vertices, Normals = normals, Triangles = triangles, Bounds = ComputeBounds(vertices), Sources = new List<CamoNetSourceMesh>() };
        }

        internal static CamoNetPartMesh Transform(CamoNetPartMesh source, Matrix4x4 matrix)
        {
            if (source == null) return null;
            // The vertex and normal arrays are new, but Triangles is the same array reference as
            // the source's. Changing the indices of either mesh therefore affects both. This
            // relies on Normals having one entry per vertex, as Capture guarantees.
            Vector3[] vertices = new Vector3[source.Vertices.Length];
            Vector3[] normals = new Vector3[source.Vertices.Length];
            Matrix4x4 normalMatrix = matrix.inverse.transpose;
            for (int i = 0; i < vertices.Length; i++)
            {
                vertices[i] = matrix.MultiplyPoint3x4(source.Vertices[i]);
                Vector3 n = normalMatrix.MultiplyVector(source.Normals[i]);
                normals[i] = n.sqrMagnitude > 1e-10f ? n.normalized : Vector3.zero;
            }
            return new CamoNetPartMesh { Vertices = vertices, Normals = normals, Triangles = source.Triangles, Bounds = ComputeBounds(vertices), Sources = new List<CamoNetSourceMesh>() };
        }

        internal static Bounds ComputeBounds(Vector3[] vertices)
        {
            // Empty or null input gives a zero-size box at the origin. Otherwise the centre is the
            // midpoint of the min and max corners and the size is their difference. For example,
            // (0,0,0) and (2,4,-2) give centre (1,2,-1) and size (2,4,2).
            if (vertices == null || vertices.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            Vector3 min = vertices[0], max = vertices[0];
            for (int i = 1; i < vertices.Length; i++) { min = Vector3.Min(min, vertices[i]); max = Vector3.Max(max, vertices[i]); }
            return new Bounds((min + max) * 0.5f, max - min);
        }
    }
}
