/*
 * Builds and maintains a camouflage net over a part: a surface mesh with its own material, plus an
 * optional child mesh of leaves. Create makes one net under the part. CreateDynamic makes a root
 * holding one piece per distinct source renderer, each piece parented to that renderer's
 * transform, and the root forwards parameter, visibility and destroy calls to them. From Update
 * the root polls the part's scales and meshes and asks for a rebuild when they change. Pieces
 * follow animated renderers by binding net vertices and leaves to their nearest source renderer
 * and re-posing them in UpdateRigidTransforms; leaves hidden during motion are regenerated from
 * the posed surface when shown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace CamoNet
{
    /// <summary>
    /// Unity calls Start, Update and OnDestroy on this component once a factory method has added it
    /// to a host. A group root has no MeshFilter or renderer of its own, so its surface and leaf
    /// fields stay null, and most methods either forward to the pieces or return early for it.
    /// </summary>
    public sealed class CamoNetVisual : MonoBehaviour
    {
        /// <summary>
        /// Single nets and group pieces share this name. The "CamoNet_" prefix it shares with the
        /// leaf object and the dynamic root is what the signature builders and the highlighter
        /// exclusion test for, so they skip the net's own objects.
        /// </summary>
        internal const string ObjectName = "CamoNet_Surface";
        internal const string LeafObjectName = "CamoNet_Leaves";

        /// <summary>
        /// Surface mesh owned by this component. BuildMesh destroys the previous one when it makes
        /// a new one, and OnDestroy frees the last.
        /// </summary>
        private Mesh generatedMesh;
        private Material generatedMaterial;
        private MeshFilter meshFilter;
        private MeshRenderer meshRenderer;
        /// <summary>
        /// True only when the library's surface shader has the expected name. It selects the
        /// property set in ApplyNetMaterial and the single-material layout in BuildMaterial. A
        /// non-null shader with another name is still used, but it gets the fallback treatment.
        /// </summary>
        private bool usingCustomShader;
        /// <summary>
        /// Rest-shape surface data that the mesh is rebuilt from. Its vertex count is the front
        /// vertex count that every per-vertex binding array is sized to.
        /// </summary>
        private CamoNetMeshData surfaceData;
        private Part boundPart;
        /// <summary>
        /// Whether the current mesh holds a mirrored back copy after the front vertices.
        /// UpdateRigidTransforms must rewrite that copy as well.
        /// </summary>
        private bool doubleSidedGeometry;
        /// <summary>
        /// Only EnsureDynamicBindings sets this, to true, and nothing here clears it, so vertex
        /// bindings are built once per component.
        /// </summary>
        private bool dynamicBindingsReady;
        /// <summary>
        /// For each front vertex, the source renderer filter it follows and that renderer's
        /// capture-time matrix. An entry stays null or zero when the nearest source vertex had no
        /// filter recorded.
        /// </summary>
        private MeshFilter[] bindingFilters;
        private Matrix4x4[] bindingBuildMatrices;
        /// <summary>
        /// Rest positions and normals copied at binding time. Every re-pose transforms these, so
        /// repeated updates do not compound.
        /// </summary>
        private Vector3[] baseFrontPositions;
        private Vector3[] baseFrontNormals;
        private CamoNetParameters currentParameters;
        /// <summary>
        /// Set when leaves are hidden for motion. While it is set, UpdateLeafTransforms and
        /// ApplyParameters leave the leaves alone, and showing them again rebuilds them from the
        /// current pose.
        /// </summary>
        private bool leavesHiddenByMotion;
        /// <summary>
        /// Per-leaf binding: the renderer each leaf follows and that renderer's part-space matrix
        /// at the moment of binding.
        /// </summary>
        private MeshFilter[] leafBindingFilters;
        private Matrix4x4[] leafBindingBuildMatrices;
        /// <summary>
        /// Snapshot of the leaf mesh taken when the leaves were bound. It is the input of every
        /// leaf re-pose.
        /// </summary>
        private Vector3[] leafBaseVertices;
        private Vector3[] leafBaseNormals;
        /// <summary>
        /// Vertex range of each leaf inside the leaf mesh, as returned by the leaf builder.
        /// </summary>
        private int[] leafStarts;
        private int[] leafCounts;
        /// <summary>
        /// Cleared by every BuildLeaves call, so freshly built leaves are bound again before they
        /// move.
        /// </summary>
        private bool leafBindingsReady;
        /// <summary>
        /// Compensations handed to leaf building. The size value is set to 1 everywhere in this
        /// class. The density value is the world-to-local area ratio from
        /// ComputeDensityCompensation.
        /// </summary>
        private float leafSizeCompensation = 1f;
        private float leafDensityCompensation = 1f;
        /// <summary>
        /// Set once the surface has been re-posed or leaves were built for a pose. ApplyParameters
        /// then regenerates leaves from the posed vertices instead of the rest data.
        /// </summary>
        private bool meshDeformed;
        /// <summary>
        /// Scratch arrays for re-posed surface and leaf vertices. They are reallocated only when
        /// the vertex count changes.
        /// </summary>
        private Vector3[] dynamicVertexBuffer;
        private Vector3[] dynamicNormalBuffer;
        private Vector3[] leafVertexBuffer;
        private Vector3[] leafNormalBuffer;
        /// <summary>
        /// Leaf child object and its resources. DestroyLeaves frees all of them and clears the
        /// references.
        /// </summary>
        private GameObject leafObject;
        private Mesh leafMesh;
        private Material leafMaterial;
        private Texture2D leafAtlas;
        private bool usingCustomLeafShader;
        private MeshFilter leafMeshFilter;
        private MeshRenderer leafMeshRenderer;
        /// <summary>
        /// Marks a root made by CreateDynamic. Its pieces are parented to renderer transforms, not
        /// to the root, so the root must reach them through groupPieces for visibility, parameters
        /// and destruction.
        /// </summary>
        private bool groupRoot;
        private List<CamoNetVisual> groupPieces;
        private Vector2[] baseUvs;
        private float appliedTiling = 1f;
        /// <summary>
        /// Root-only change tracking: baselines for the scale and mesh signatures, the mesh
        /// signature awaiting confirmation and how many checks have seen it, and the unscaled time
        /// of the next allowed check.
        /// </summary>
        private string lastScaleSignature;
        private string lastMeshSignature;
        private string pendingMeshSignature;
        private int pendingMeshHits;
        private float nextSourceCheckAt;

        /// <summary>
        /// Builds a single net on a host parented to the part. The host copies the part's layer so
        /// it is drawn with the part. Null input or fewer than three triangle indices give null. A
        /// mesh or material failure destroys the host and returns null, while leaf building may
        /// produce nothing without failing the net.
        /// </summary>
        internal static CamoNetVisual Create(Part part, CamoNetMeshData data, CamoNetParameters parameters)
        {
            if (part == null || data == null || data.Triangles == null || data.Triangles.Length < 3)
            {
                return null;
            }

            var host = new GameObject(ObjectName);
            // DontSave keeps the generated host out of saved scenes. The same flag is set on every
            // mesh, material and texture this class creates.
            host.hideFlags = HideFlags.DontSave;
            host.layer = part.gameObject.layer;
            host.transform.SetParent(part.transform, false);

            CamoNetVisual visual = host.AddComponent<CamoNetVisual>();
            visual.meshFilter = host.AddComponent<MeshFilter>();
            visual.meshRenderer = host.AddComponent<MeshRenderer>();
            // Shadow casting and receiving are turned off for the net, as they are for its leaves.
            visual.meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            visual.meshRenderer.receiveShadows = false;

            Shader shader = CamoNetShaderLibrary.GetSurfaceShader();
            visual.usingCustomShader = shader != null && shader.name == CamoNetShaderLibrary.SurfaceShaderName;
            visual.surfaceData = data;
            visual.boundPart = part;
            visual.currentParameters = parameters;
            visual.doubleSidedGeometry = parameters.DoubleSided;
            // Average absolute world scale of the new host, clamped to 0.05..20. For a host scaled
            // (2, 2, 2) it is 2, so every UV is doubled and the texture repeats twice as often
            // across the same local surface.
            float partScale = TransformWorldScale(visual.transform);
            visual.surfaceData = ScaleUvsForPart(data, partScale);
            visual.leafSizeCompensation = 1f;
            // The area ratio is measured against the host's own transform, which is already
            // parented, so it includes the part's world scale.
            visual.leafDensityCompensation = ComputeDensityCompensation(visual.surfaceData, visual.transform);
            visual.baseUvs = visual.surfaceData.Uvs;
            visual.appliedTiling = parameters.Tiling;
            // Tiling and alpha are baked into UVs and vertex colours here. On failure the host is
            // destroyed, so no empty object stays under the part.
            if (!visual.BuildMesh(visual.surfaceData, parameters.DoubleSided, parameters.Tiling, parameters.Alpha))
            {
                UnityEngine.Object.Destroy(host);
                return null;
            }
            if (!visual.BuildMaterial(parameters, shader))
            {
                UnityEngine.Object.Destroy(host);
                return null;
            }
            visual.BuildLeaves(visual.surfaceData, parameters, visual.leafSizeCompensation);
            // Runs now so the part stops highlighting the net at once. Start repeats the exclusion
            // one frame later.
            visual.ExcludeFromPartHighlighter();
            return visual;
        }

        /// <summary>
        /// Builds a group root with one piece per distinct source renderer captured from the part.
        /// It returns null when nothing is captured or no piece succeeds. On success it stores the
        /// scale and mesh baselines that Update compares against.
        /// </summary>
        internal static CamoNetVisual CreateDynamic(Part part, CamoNetParameters parameters)
        {
            if (part == null || parameters == null)
            {
                return null;
            }
            CamoNetPartMesh source = CamoNetPartMesh.Capture(part, part.transform);
            if (source == null || source.Sources == null || source.Sources.Count == 0)
            {
                return null;
            }

            var host = new GameObject("CamoNet_Dynamic");
            host.hideFlags = HideFlags.DontSave;
            host.layer = part.gameObject.layer;
            host.transform.SetParent(part.transform, false);
            CamoNetVisual root = host.AddComponent<CamoNetVisual>();
            root.groupRoot = true;
            root.groupPieces = new List<CamoNetVisual>();
            root.boundPart = part;
            root.currentParameters = parameters;
            // Two sources count as one renderer when they use the same mesh instance and their
            // world-space bounds centre and absolute size match to three decimals, for example one
            // mesh registered twice at the same place. Sources whose Mesh is null skip this test.
            var seenRenderers = new HashSet<string>();
            for (int index = 0; index < source.Sources.Count; index++)
            {
                CamoNetSourceMesh sourceMesh = source.Sources[index];
                if (sourceMesh == null || sourceMesh.Filter == null)
                {
                    continue;
                }
                if (sourceMesh.Mesh != null)
                {
                    Bounds bounds = sourceMesh.Mesh.bounds;
                    Vector3 center = sourceMesh.Filter.transform.TransformPoint(bounds.center);
                    Vector3 size = Vector3.Scale(bounds.size, sourceMesh.Filter.transform.lossyScale);
                    string rendererSignature = sourceMesh.Mesh.GetInstanceID().ToString() +
                        "|" +
                        center.x.ToString("F3") + "|" + center.y.ToString("F3") + "|" + center.z.ToString("F3") +
                        "|" +
                        Mathf.Abs(size.x).ToString("F3") + "|" + Mathf.Abs(size.y).ToString("F3") + "|" + Mathf.Abs(size.z).ToString("F3");
                    if (!seenRenderers.Add(rendererSignature))
                    {
                        CamoNetLog.Info("skip duplicate per-renderer source '" + sourceMesh.Filter.name + "' mesh='" + sourceMesh.Mesh.name + "'.");
                        continue;
                    }
                }
                // Each kept source is split out of the capture and moved into its renderer's local
                // space, because the piece is parented to that renderer.
                CamoNetPartMesh single = CamoNetPartMesh.ExtractSource(source, sourceMesh);
                if (single != null)
                {
                    // Part local to world, then world to renderer local. Points given in the
                    // part's local space end up in the renderer's local space.
                    Matrix4x4 partToRenderer = sourceMesh.Filter.transform.worldToLocalMatrix * part.transform.localToWorldMatrix;
                    single = CamoNetPartMesh.Transform(single, partToRenderer);

                    // Clearance divided by the renderer's absolute scale on each axis, with the
                    // scale floored at 0.0001 so there is no division by zero. With a scale of 2
                    // on x, the local spacing is half of Clearance, and the renderer's scale turns
                    // it back into Clearance in the world.
                    Vector3 rendererScale = sourceMesh.Filter.transform.lossyScale;
                    Vector3 rendererMinimumSpacing = new Vector3(
                        CamoNetEnvelopeBuilder.Clearance / Mathf.Max(0.0001f, Mathf.Abs(rendererScale.x)),
                        CamoNetEnvelopeBuilder.Clearance / Mathf.Max(0.0001f, Mathf.Abs(rendererScale.y)),
                        CamoNetEnvelopeBuilder.Clearance / Mathf.Max(0.0001f, Mathf.Abs(rendererScale.z)));
                    CamoNetMeshData rendererData = CamoNetEnvelopeBuilder.BuildRendererData(single, rendererMinimumSpacing, sourceMesh.Filter.transform.localToWorldMatrix);
                    CamoNetLog.Info("renderer net source '" + sourceMesh.Filter.name + "', mesh='" + sourceMesh.Mesh.name + "', part='" + (part.partInfo != null ? part.partInfo.name : part.partName) + "', scale=" + rendererScale.ToString("F3") + ", verts=" + sourceMesh.Mesh.vertexCount + ", tris=" + sourceMesh.TriangleCount);
                    if (rendererData != null)
                    {
                        // Because the piece is a child of the renderer's transform, it moves with
                        // that renderer without any per-frame work.
                        CamoNetVisual piece = CreatePiece(part, sourceMesh.Filter.transform, rendererData, parameters);
                        if (piece != null)
                        {
                            root.groupPieces.Add(piece);
                        }
                    }
                }
            }
            if (root.groupPieces.Count == 0)
            {
                UnityEngine.Object.Destroy(host);
                return null;
            }
            CamoNetLog.Info("dynamic per-renderer net: part='" + part.partName + "', pieces=" + root.groupPieces.Count + ".");
            // Taken here rather than in Start, so the root's baselines reflect the part as it was
            // when the net was built.
            root.lastScaleSignature = BuildScaleSignature(part);
            root.lastMeshSignature = BuildMeshSignature(part);
            return root;
        }

        /// <summary>
        /// Runs the same steps as Create but parents the host to a renderer transform and does not
        /// rescale UVs by the host's scale. A piece is not a group root, so its Update returns
        /// immediately.
        /// </summary>
        private static CamoNetVisual CreatePiece(Part part, Transform parent, CamoNetMeshData data, CamoNetParameters parameters)
        {
            if (part == null || parent == null || data == null || data.Triangles == null || data.Triangles.Length < 3)
            {
                return null;
            }

            var host = new GameObject(ObjectName);
            host.hideFlags = HideFlags.DontSave;
            host.layer = part.gameObject.layer;
            host.transform.SetParent(parent, false);

            CamoNetVisual visual = host.AddComponent<CamoNetVisual>();
            visual.meshFilter = host.AddComponent<MeshFilter>();
            visual.meshRenderer = host.AddComponent<MeshRenderer>();
            visual.meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            visual.meshRenderer.receiveShadows = false;

            Shader shader = CamoNetShaderLibrary.GetSurfaceShader();
            visual.usingCustomShader = shader != null && shader.name == CamoNetShaderLibrary.SurfaceShaderName;
            visual.surfaceData = data;
            visual.boundPart = part;
            visual.currentParameters = parameters;
            visual.doubleSidedGeometry = parameters.DoubleSided;
            visual.leafSizeCompensation = 1f;
            visual.leafDensityCompensation = ComputeDensityCompensation(visual.surfaceData, visual.transform);
            visual.baseUvs = visual.surfaceData.Uvs;
            visual.appliedTiling = parameters.Tiling;
            if (!visual.BuildMesh(visual.surfaceData, parameters.DoubleSided, parameters.Tiling, parameters.Alpha) ||
                !visual.BuildMaterial(parameters, shader))
            {
                UnityEngine.Object.Destroy(host);
                return null;
            }
            visual.BuildLeaves(visual.surfaceData, parameters, visual.leafSizeCompensation);
            visual.ExcludeFromPartHighlighter();
            return visual;
        }

        private void Start()
        {
            StartCoroutine(RefreshHighlighterExclusion());
            // A value already set by CreateDynamic is kept. Pieces compute one here too, but only
            // a root's Update reads it.
            lastScaleSignature = lastScaleSignature ?? BuildScaleSignature(boundPart);
            // These baselines let Update tell later changes apart from the shape present when the
            // net was made. A group root already took them in CreateDynamic, because a net
            // restored hidden runs Start only when it is first shown.
            lastMeshSignature = lastMeshSignature ?? BuildMeshSignature(boundPart);
        }

        /// <summary>
        /// Only a group root that still has a part polls for changes. Checks run at most every 0.5
        /// s of unscaled time. A scale change triggers a rebuild at once. A new mesh signature must
        /// be read on two consecutive checks before it triggers one, so a signature seen on a
        /// single check is ignored.
        /// </summary>
        private void Update()
        {
            if (!groupRoot || boundPart == null)
            {
                return;
            }
            // Dynamic nets are transform-bound. Detect permanent source profile/scale
            // changes and rebuild from source.
            float now = Time.unscaledTime;
            if (now < nextSourceCheckAt)
            {
                return;
            }
            nextSourceCheckAt = now + 0.5f;
            string scaleSignature = BuildScaleSignature(boundPart);
            // Skipped when there is no baseline yet or the reading is empty. The mesh baseline is
            // refreshed together with it, so the same change does not also trigger a mesh rebuild
            // on a later check.
            if (!string.IsNullOrEmpty(scaleSignature) && lastScaleSignature != null && scaleSignature != lastScaleSignature)
            {
                lastScaleSignature = scaleSignature;
                lastMeshSignature = BuildMeshSignature(boundPart);
                pendingMeshSignature = null;
                pendingMeshHits = 0;
                RebuildFromSource(boundPart, "scale changed");
                return;
            }
            // First reading seeds the scale baseline without rebuilding.
            if (lastScaleSignature == null)
            {
                lastScaleSignature = scaleSignature;
            }

            string signature = BuildMeshSignature(boundPart);
            if (string.IsNullOrEmpty(signature))
            {
                return;
            }
            // Likewise, the first mesh reading only becomes the baseline.
            if (lastMeshSignature == null)
            {
                lastMeshSignature = signature;
                return;
            }
            // Returning to the baseline cancels any pending mesh change.
            if (signature == lastMeshSignature)
            {
                pendingMeshSignature = null;
                pendingMeshHits = 0;
                return;
            }
            // Example: with baseline A, readings B then B set the count to 1 and then 2, which
            // rebuilds. Readings B then C restart the count at C.
            if (signature != pendingMeshSignature)
            {
                pendingMeshSignature = signature;
                pendingMeshHits = 1;
                return;
            }
            pendingMeshHits++;
            if (pendingMeshHits < 2)
            {
                return;
            }
            pendingMeshSignature = null;
            pendingMeshHits = 0;
            lastMeshSignature = signature;
            RebuildFromSource(boundPart, "mesh changed");
        }

        /// <summary>
        /// Rebuilds only when this root is still the visual registered on the part's module. A root
        /// that has already been replaced does nothing. The work itself is done by
        /// CamoNetCoverage.RebuildDynamic.
        /// </summary>
        private void RebuildFromSource(Part part, string reason)
        {
            CamoNetPartModule module = CamoNetCoverage.GetModule(part);
            if (module != null && module.visual == this)
            {
                CamoNetLog.Info("source " + reason + "; rebuilding net for '" + part.partName + "'.");
                CamoNetCoverage.RebuildDynamic(module);
            }
        }

        /// <summary>
        /// Concatenates the part root's world scale and then each of its own mesh filters' world
        /// scales, at four decimals, separated by ';'. Any change in a renderer's proportions
        /// therefore changes the string. A null part gives null.
        /// </summary>
        private static string BuildScaleSignature(Part part)
        {
            if (part == null)
            {
                return null;
            }
            var builder = new StringBuilder(256);
            // Source renderer scales capture in-place proportion changes of the part itself.
            Vector3 rootScale = part.transform.lossyScale;
            builder.Append(rootScale.x.ToString("F4")).Append(',')
                .Append(rootScale.y.ToString("F4")).Append(',')
                .Append(rootScale.z.ToString("F4")).Append(';');
            // Inactive children are included. Net objects are skipped by their prefix, and filters
            // whose nearest Part is another part, such as attached child parts, are skipped too.
            MeshFilter[] filters = part.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                MeshFilter filter = filters[i];
                if (filter == null || filter.sharedMesh == null || (filter.name != null && filter.name.StartsWith("CamoNet_", StringComparison.Ordinal)) || filter.GetComponentInParent<Part>() != part)
                {
                    continue;
                }
                Vector3 scale = filter.transform.lossyScale;
                builder.Append(scale.x.ToString("F4")).Append(',')
                    .Append(scale.y.ToString("F4")).Append(',')
                    .Append(scale.z.ToString("F4")).Append(';');
            }
            return builder.ToString();
        }

        /// <summary>
        /// For each of the part's own mesh filters, records the mesh instance id, vertex count,
        /// bounds centre and size at three decimals, and up to 16 sampled vertex positions. A null
        /// part gives null. A part with no qualifying filters gives an empty string, which Update
        /// treats as no reading.
        /// </summary>
        private static string BuildMeshSignature(Part part)
        {
            if (part == null)
            {
                return null;
            }
            var builder = new StringBuilder(256);
            MeshFilter[] filters = part.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                MeshFilter filter = filters[i];
                // Uses the same filter selection as BuildScaleSignature, so both signatures
                // describe the same set of renderers.
                if (filter == null || filter.sharedMesh == null || (filter.name != null && filter.name.StartsWith("CamoNet_", StringComparison.Ordinal)) || filter.GetComponentInParent<Part>() != part)
                {
                    continue;
                }
                Mesh mesh = filter.sharedMesh;
                Bounds bounds = mesh.bounds;
                builder.Append(mesh.GetInstanceID()).Append(':')
                    .Append(mesh.vertexCount).Append(':')
                    .Append(bounds.center.x.ToString("F3")).Append(',')
                    .Append(bounds.center.y.ToString("F3")).Append(',')
                    .Append(bounds.center.z.ToString("F3")).Append(':')
                    .Append(bounds.size.x.ToString("F3")).Append(',')
                    .Append(bounds.size.y.ToString("F3")).Append(',')
                    .Append(bounds.size.z.ToString("F3")).Append(':');
                // Displaced fairings may reuse mesh/bounds but still have different
                // vertices.  Fingerprint a few readable vertices without touching GPU data.
                try
                {
                    if (mesh.isReadable)
                    {
                        Vector3[] vertices = mesh.vertices;
                        // Samples are evenly strided. With 100 vertices, count is 16 and stride is
                        // 6, reading indices 0, 6, ..., 90. With 10 vertices, count is 10 and
                        // stride is 1. With none, nothing is read.
                        int count = Mathf.Min(16, vertices.Length);
                        int stride = vertices.Length / Mathf.Max(1, count);
                        for (int sample = 0; sample < count; sample++)
                        {
                            Vector3 vertex = vertices[sample * stride];
                            builder.Append(vertex.x.ToString("F3")).Append(',')
                                .Append(vertex.y.ToString("F3")).Append(',')
                                .Append(vertex.z.ToString("F3")).Append(',');
                        }
                    }
                }
                catch (Exception)
                {
                    // Non-readable meshes still provide the cheap signature above.
                }
                builder.Append(';');
            }
            return builder.ToString();
        }

        private IEnumerator RefreshHighlighterExclusion()
        {
            // Some modules create Root/Model at part initialization and rebuild their renderer
            // cache during PartModule startup. Wait one frame so highlight recursion has a
            // stable source transform and then replace the final highlight target.
            yield return null;
            ExcludeFromPartHighlighter();
        }

        /// <summary>
        /// Replaces the part's highlight renderer list with every renderer under the part except
        /// the net's own. If highlighting is on, it is switched off while the renderer cache is
        /// reset and the list replaced, then switched back on with the same recursion flag. Any
        /// exception is logged as a warning instead of propagating.
        /// </summary>
        private void ExcludeFromPartHighlighter()
        {
            if (boundPart == null || boundPart.HighlightRenderer == null)
            {
                return;
            }
            try
            {
                bool highlightActive = boundPart.HighlightActive;
                bool recurseHighlight = boundPart.RecurseHighlight;
                if (highlightActive)
                {
                    boundPart.SetHighlight(false, recurseHighlight);
                }
                boundPart.ResetModelRenderersCache();

                // Inactive renderers are included, so a hidden piece or leaf object is still
                // recognised and left out.
                Renderer[] renderers = boundPart.GetComponentsInChildren<Renderer>(true);
                var highlightable = new List<Renderer>(renderers.Length);
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer renderer = renderers[i];
                    // This renderer and everything below it, including the leaf object, are left
                    // out of the part's highlight list, and so are the other pieces of a group
                    // net, which carry the same "CamoNet_" prefix.
                    if (renderer == null || renderer.transform == transform || renderer.transform.IsChildOf(transform) || renderer.name.StartsWith("CamoNet_", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    highlightable.Add(renderer);
                }
                boundPart.HighlightRenderer = highlightable;
                if (highlightActive)
                {
                    boundPart.SetHighlight(true, recurseHighlight);
                }
            }
            catch (Exception exception)
            {
                CamoNetLog.Warn("Could not exclude net from part highlighter: " + exception.Message);
            }
        }


        /// <summary>
        /// True for a root made by CreateDynamic.
        /// </summary>
        internal bool IsGroup { get { return groupRoot; } }

        /// <summary>
        /// A root stores the parameters and forwards them to each live piece. A piece rebuilds its
        /// surface and material, then handles its leaves according to their state: left alone while
        /// hidden for motion, regenerated from the posed surface when the mesh has been deformed,
        /// or rebuilt from rest data otherwise.
        /// </summary>
        internal void ApplyParameters(CamoNetParameters parameters)
        {
            if (parameters == null)
            {
                return;
            }
            if (groupRoot)
            {
                currentParameters = parameters;
                if (groupPieces != null)
                {
                    for (int index = 0; index < groupPieces.Count; index++)
                    {
                        if (groupPieces[index] != null)
                        {
                            groupPieces[index].ApplyParameters(parameters);
                        }
                    }
                }
                return;
            }
            currentParameters = parameters;

            // Replaces the mesh with the rest shape from surfaceData and creates a new material
            // with the new parameters.
            RebuildSurface(parameters);
            if (leavesHiddenByMotion)
            {
                // Do not rebuild during motion; the leaves are rebuilt once they are shown again.
            }
            else if (meshDeformed)
            {
                // A deformed net rebuilds its leaves from the posed vertices. RebuildSurface has
                // just reset the mesh to the rest shape, so the pose is written back first.
                UpdateRigidTransforms();
                RebuildLeavesForCurrentPose();
            }
            else
            {
                BuildLeaves(surfaceData, parameters, leafSizeCompensation);
            }
        }

        /// <summary>
        /// Same as ApplyParameters, with a log line for a root that reports how many pieces
        /// received the parameters.
        /// </summary>
        internal void ApplyPartParameters(CamoNetParameters parameters)
        {
            if (parameters == null)
            {
                return;
            }
            ApplyParameters(parameters);
            if (groupRoot)
            {
                CamoNetLog.Info("part net parameters applied to " + (groupPieces != null ? groupPieces.Count : 0) + " renderer piece(s), tiling=" + parameters.Tiling.ToString("0.00") + ".");
            }
        }

        /// <summary>
        /// The previous material is destroyed before the mesh is rebuilt. BuildMaterial then makes
        /// the new material and reassigns the renderer's material array, whose length depends on
        /// DoubleSided.
        /// </summary>
        private void RebuildSurface(CamoNetParameters parameters)
        {
            Shader shader = CamoNetShaderLibrary.GetSurfaceShader();
            if (generatedMaterial != null)
            {
                UnityEngine.Object.Destroy(generatedMaterial);
                generatedMaterial = null;
            }
            if (!BuildMesh(surfaceData, parameters.DoubleSided, parameters.Tiling, parameters.Alpha))
            {
                return;
            }
            BuildMaterial(parameters, shader);
        }

        /// <summary>
        /// Pushes parameters into the current material. Each named property is set only when the
        /// shader has it, so the same code serves the custom shader and every fallback. The custom
        /// path sends the base colour with alpha forced to 1, plus opacity, hue, saturation,
        /// brightness and contrast as separate values. The fallback path sends the precomputed
        /// adjusted colour with alpha in its alpha channel, sets blend, depth-write and cull
        /// states, and zeroes specular.
        /// </summary>
        private void ApplyNetMaterial(CamoNetParameters parameters)
        {
            if (generatedMaterial == null)
            {
                return;
            }
            // Trilinear filtering, anisotropy 8 and a positive mip bias are set on the returned
            // texture. When no texture is found, the white texture is used instead.
            Texture2D foreground = CamoNetTextureLibrary.GetTexture(parameters.TextureName);
            if (foreground != null)
            {
                foreground.filterMode = FilterMode.Trilinear;
                foreground.anisoLevel = 8;
                foreground.mipMapBias = 0.35f;
            }
            generatedMaterial.mainTexture = foreground != null ? foreground : Texture2D.whiteTexture;
            if (generatedMaterial.HasProperty("_MainTex"))
            {
                generatedMaterial.SetTexture("_MainTex", foreground != null ? foreground : Texture2D.whiteTexture);
            }
            // The texture scale stays at 1 because BuildMesh already divides tiling into the mesh
            // UVs.
            Vector2 textureScale = Vector2.one;
            generatedMaterial.mainTextureScale = textureScale;
            if (generatedMaterial.HasProperty("_MainTex"))
            {
                generatedMaterial.SetTextureScale("_MainTex", textureScale);
            }

            Color adjustedColor = usingCustomShader ? parameters.BaseColor : parameters.AdjustedColor;
            if (usingCustomShader)
            {
                adjustedColor.a = 1f;
                if (generatedMaterial.HasProperty("_Color"))
                {
                    generatedMaterial.SetColor("_Color", adjustedColor);
                }
                if (generatedMaterial.HasProperty("_Opacity"))
                {
                    generatedMaterial.SetFloat("_Opacity", parameters.Alpha);
                }
                if (generatedMaterial.HasProperty("_Hue"))
                {
                    generatedMaterial.SetFloat("_Hue", parameters.Hue);
                }
                if (generatedMaterial.HasProperty("_Saturation"))
                {
                    generatedMaterial.SetFloat("_Saturation", parameters.Saturation);
                }
                if (generatedMaterial.HasProperty("_Brightness"))
                {
                    generatedMaterial.SetFloat("_Brightness", parameters.Brightness);
                }
                if (generatedMaterial.HasProperty("_Contrast"))
                {
                    generatedMaterial.SetFloat("_Contrast", parameters.Contrast);
                }
            }
            else
            {
                adjustedColor.a = parameters.Alpha;
                generatedMaterial.color = adjustedColor;
                if (generatedMaterial.HasProperty("_Color"))
                {
                    generatedMaterial.SetColor("_Color", adjustedColor);
                }
                if (generatedMaterial.HasProperty("_TintColor"))
                {
                    generatedMaterial.SetColor("_TintColor", adjustedColor);
                }
                if (generatedMaterial.HasProperty("_Opacity"))
                {
                    generatedMaterial.SetFloat("_Opacity", parameters.Alpha);
                }
                if (generatedMaterial.HasProperty("_Alpha"))
                {
                    generatedMaterial.SetFloat("_Alpha", parameters.Alpha);
                }
                if (generatedMaterial.HasProperty("_SrcBlend"))
                {
                    generatedMaterial.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                }
                if (generatedMaterial.HasProperty("_DstBlend"))
                {
                    generatedMaterial.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                }
                if (generatedMaterial.HasProperty("_ZWrite"))
                {
                    generatedMaterial.SetInt("_ZWrite", 1);
                }
                if (generatedMaterial.HasProperty("_Cull"))
                {
                    generatedMaterial.SetInt("_Cull", (int)CullMode.Back);
                }
                if (generatedMaterial.HasProperty("_SpecularColor"))
                {
                    generatedMaterial.SetColor("_SpecularColor", Color.black);
                }
                if (generatedMaterial.HasProperty("_SpecColor"))
                {
                    generatedMaterial.SetColor("_SpecColor", Color.black);
                }
                if (generatedMaterial.HasProperty("_Shininess"))
                {
                    generatedMaterial.SetFloat("_Shininess", 0f);
                }
                if (generatedMaterial.HasProperty("_Glossiness"))
                {
                    generatedMaterial.SetFloat("_Glossiness", 0f);
                }
            }

            if (generatedMaterial.HasProperty("_Cull"))
            {
                generatedMaterial.SetInt("_Cull", (int)CullMode.Back);
            }
        }

        private void UpdateMeshAlpha(float alpha)
        {
            if (generatedMesh == null)
            {
                return;
            }

            Color[] colors = generatedMesh.colors;
            int vertexCount = generatedMesh.vertexCount;
            if (colors == null || colors.Length != vertexCount)
            {
                colors = new Color[vertexCount];
            }
            for (int i = 0; i < colors.Length; i++)
            {
                colors[i] = new Color(1f, 1f, 1f, alpha);
            }
            generatedMesh.colors = colors;
        }

        private void UpdateMeshTiling(float tiling)
        {
            if (generatedMesh == null || baseUvs == null || baseUvs.Length == 0)
            {
                return;
            }
            float safeTiling = Mathf.Max(0.01f, tiling);
            int originalCount = baseUvs.Length;
            int meshCount = generatedMesh.vertexCount;
            Vector2[] uvs = new Vector2[meshCount];
            for (int i = 0; i < originalCount && i < meshCount; i++)
            {
                uvs[i] = baseUvs[i] / safeTiling;
            }
            for (int i = originalCount; i < meshCount; i++)
            {
                uvs[i] = uvs[i - originalCount];
            }
            generatedMesh.uv = uvs;
            appliedTiling = safeTiling;
        }

        /// <summary>
        /// Builds a new surface mesh from data and installs it. A double-sided mesh repeats every
        /// vertex after the originals with negated normals, and puts the reversed-winding triangles
        /// in submesh 1. It returns false only when there are fewer than three vertices, and in
        /// that case the existing mesh is left in place.
        /// </summary>
        private bool BuildMesh(CamoNetMeshData data, bool doubleSided, float tiling, float alpha)
        {
            int originalCount = data.Vertices.Length;
            if (originalCount < 3)
            {
                return false;
            }
            float safeTiling = Mathf.Max(0.01f, tiling);

            int vertexCount = doubleSided ? originalCount * 2 : originalCount;
            Vector3[] vertices = new Vector3[vertexCount];
            Vector3[] normals = new Vector3[vertexCount];
            Vector2[] uvs = new Vector2[vertexCount];
            Color[] colors = new Color[vertexCount];

            for (int i = 0; i < originalCount; i++)
            {
                vertices[i] = data.Vertices[i];
                normals[i] = data.Normals[i];
                // UVs are divided by tiling, floored at 0.01. A tiling of 2 halves every UV, so
                // the texture repeats half as often. A missing UV array, or one whose length
                // differs from the vertex count, gives zero UVs.
                uvs[i] = data.Uvs != null && data.Uvs.Length == originalCount ? data.Uvs[i] / safeTiling : Vector2.zero;
                colors[i] = new Color(1f, 1f, 1f, alpha);
            }
            if (doubleSided)
            {
                for (int i = 0; i < originalCount; i++)
                {
                    vertices[originalCount + i] = data.Vertices[i];
                    normals[originalCount + i] = -data.Normals[i];
                    uvs[originalCount + i] = uvs[i];
                    colors[originalCount + i] = new Color(1f, 1f, 1f, alpha);
                }
            }

            Mesh mesh = new Mesh();
            mesh.name = "CamoNetSurface";
            mesh.hideFlags = HideFlags.DontSave;
            // 16-bit indices cannot address more than 65535 vertices, so larger meshes switch to
            // 32-bit indices. A double-sided net crosses that limit at half the source vertex
            // count.
            if (vertexCount > 65535)
            {
                mesh.indexFormat = IndexFormat.UInt32;
            }
            // Marked dynamic because UpdateRigidTransforms rewrites its vertices and normals while
            // the part moves.
            mesh.MarkDynamic();
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uvs;
            mesh.colors = colors;
            if (doubleSided)
            {
                // Swapping the second and third index reverses the winding, so the back faces
                // point the other way. Example: with 100 original vertices, front triangle (0, 1,
                // 2) becomes back triangle (100, 102, 101).
                int[] backTriangles = new int[data.Triangles.Length];
                for (int i = 0; i < data.Triangles.Length; i += 3)
                {
                    backTriangles[i] = data.Triangles[i] + originalCount;
                    backTriangles[i + 1] = data.Triangles[i + 2] + originalCount;
                    backTriangles[i + 2] = data.Triangles[i + 1] + originalCount;
                }
                mesh.subMeshCount = 2;
                mesh.SetTriangles(data.Triangles, 0);
                mesh.SetTriangles(backTriangles, 1);
            }
            else
            {
                mesh.subMeshCount = 1;
                mesh.SetTriangles(data.Triangles, 0);
            }
            mesh.RecalculateBounds();

            // The old mesh is destroyed only after its replacement has been fully built.
            if (generatedMesh != null)
            {
                UnityEngine.Object.Destroy(generatedMesh);
            }
            generatedMesh = mesh;
            meshFilter.sharedMesh = mesh;
            doubleSidedGeometry = doubleSided;
            return true;
        }

        /// <summary>
        /// Uses the given shader when it is non-null. Otherwise it tries five named shaders in
        /// order and fails with an error log when none is found. The material is named according to
        /// usingCustomShader. The fallback layout assigns the material once per submesh, so a
        /// double-sided net gets two entries.
        /// </summary>
        private bool BuildMaterial(CamoNetParameters parameters, Shader customShader)
        {
            Shader shader = customShader;
            if (shader == null)
            {
                shader = Shader.Find("KSP/Alpha/Translucent");
            }
            if (shader == null)
            {
                shader = Shader.Find("KSP/Alpha/Unlit Transparent");
            }
            if (shader == null)
            {
                shader = Shader.Find("Legacy Shaders/Transparent/Diffuse");
            }
            if (shader == null)
            {
                shader = Shader.Find("Sprites/Default");
            }
            if (shader == null)
            {
                shader = Shader.Find("Unlit/Color");
            }
            if (shader == null)
            {
                CamoNetLog.Error("No usable transparent shader for the net.");
                return false;
            }

            generatedMaterial = new Material(shader);
            generatedMaterial.name = usingCustomShader ? "CamoNetSurfaceMaterial" : "CamoNetFallbackMaterial";
            generatedMaterial.hideFlags = HideFlags.DontSave;
            // 2450 is Unity's AlphaTest queue value. Leaves use 2000, the Geometry value, so they
            // are drawn before the net.
            generatedMaterial.renderQueue = 2450;
            ApplyNetMaterial(parameters);
            if (usingCustomShader || !parameters.DoubleSided)
            {
                // With the custom shader, or a single-sided net's one submesh, one material covers
                // everything. The fallback lists the material twice so that both submeshes, front
                // and back, receive it.
                meshRenderer.sharedMaterials = new Material[] { generatedMaterial };
            }
            else
            {
                meshRenderer.sharedMaterials = new Material[] { generatedMaterial, generatedMaterial };
            }
            CamoNetLog.Info(
                "net material: shader='" + shader.name +
                "', texture='" + (string.IsNullOrEmpty(parameters.TextureName) ? "<none>" : parameters.TextureName) +
                "', tiling=" + parameters.Tiling.ToString("0.00") + "m" +
                ", alpha=" + parameters.Alpha.ToString("0.00") +
                (usingCustomShader ? ", CullOff" : ", two-submesh fallback"));
            return true;
        }

        /// <summary>
        /// Returns the world area of the surface divided by its local area under the given
        /// transform. A host scaled uniformly by 2 gives each triangle four times the area, so the
        /// ratio is 4. Null or degenerate input, or a total area below 1e-8, returns 1. The result
        /// is clamped to 0.0001..1e8.
        /// </summary>
        private static float ComputeDensityCompensation(CamoNetMeshData data, Transform transform)
        {
            if (data == null || data.Vertices == null || data.Triangles == null || data.Triangles.Length < 3 || transform == null)
            {
                return 1f;
            }

            float localArea = 0f;
            float worldArea = 0f;
            Matrix4x4 localToWorld = transform.localToWorldMatrix;
            for (int index = 0; index + 2 < data.Triangles.Length; index += 3)
            {
                Vector3 a = data.Vertices[data.Triangles[index]];
                Vector3 b = data.Vertices[data.Triangles[index + 1]];
                Vector3 c = data.Vertices[data.Triangles[index + 2]];
                localArea += Vector3.Cross(b - a, c - a).magnitude * 0.5f;

                Vector3 wa = localToWorld.MultiplyPoint3x4(a);
                Vector3 wb = localToWorld.MultiplyPoint3x4(b);
                Vector3 wc = localToWorld.MultiplyPoint3x4(c);
                worldArea += Vector3.Cross(wb - wa, wc - wa).magnitude * 0.5f;
            }

            if (localArea < 0.00000001f || worldArea < 0.00000001f)
            {
                return 1f;
            }
            return Mathf.Clamp(worldArea / localArea, 0.0001f, 100000000f);
        }

        /// <summary>
        /// Mean of the absolute world scale components, clamped to 0.05..20. For example, (1, 2, 3)
        /// gives 2, and (0.01, 0.01, 0.01) is raised to 0.05.
        /// </summary>
        private static float TransformWorldScale(Transform transform)
        {
            if (transform == null)
            {
                return 1f;
            }
            Vector3 scale = transform.lossyScale;
            return Mathf.Clamp((Mathf.Abs(scale.x) + Mathf.Abs(scale.y) + Mathf.Abs(scale.z)) / 3f, 0.05f, 20f);
        }

        /// <summary>
        /// Returns the same data object when there are no UVs or the scale is within 0.0001 of 1.
        /// Otherwise it returns a new data object that shares every array except the UVs, which are
        /// multiplied by the scale.
        /// </summary>
        private static CamoNetMeshData ScaleUvsForPart(CamoNetMeshData data, float partScale)
        {
            if (data == null || data.Uvs == null || Mathf.Abs(partScale - 1f) < 0.0001f)
            {
                return data;
            }
            var uvs = new Vector2[data.Uvs.Length];
            for (int index = 0; index < uvs.Length; index++)
            {
                uvs[index] = data.Uvs[index] * partScale;
            }
            return new CamoNetMeshData
            {
                Vertices = data.Vertices,
                Normals = data.Normals,
                Triangles = data.Triangles,
                Uvs = uvs,
                Bounds = data.Bounds,
                OpenBoundaryLoops = data.OpenBoundaryLoops
            };
        }

        /// <summary>
        /// Generates leaves over the given surface data. Density at or below 0.01, null input, a
        /// leaf mesh with fewer than three triangle indices, or no usable leaf material removes any
        /// existing leaves instead. Without the custom leaf shader, vertex colours become white and
        /// each leaf's colour moves into the palette atlas through its UVs. The new mesh replaces
        /// and destroys the old one, and the hidden and bound flags are reset so the leaves are
        /// re-bound against this mesh.
        /// </summary>
        private void BuildLeaves(CamoNetMeshData data, CamoNetParameters parameters, float sizeCompensation)
        {
            if (data == null || parameters == null || parameters.Density <= 0.01f)
            {
                DestroyLeaves();
                return;
            }
            Texture2D texture = CamoNetTextureLibrary.GetTexture(parameters.TextureName);
            CamoNetLeafMeshData leafData = CamoNetLeafBuilder.Build(
                data,
                parameters,
                texture,
                1f,
                Mathf.Max(0.0001f, leafDensityCompensation),
                true,
                transform.localToWorldMatrix);
            if (leafData == null || leafData.Triangles.Length < 3)
            {
                DestroyLeaves();
                return;
            }
            // The scale correction is applied to the leaf vertices before they are copied into the
            // mesh.
            ApplyNonUniformLeafScale(leafData);
            // The leaf object must exist before the material, because material setup and the atlas
            // write into leafMaterial and the object's renderer.
            EnsureLeafObject();
            if (!EnsureLeafMaterial())
            {
                DestroyLeaves();
                return;
            }
            Vector2[] leafUvs = leafData.Uvs;
            leafStarts = leafData.LeafStarts;
            leafCounts = leafData.LeafCounts;
            Color32[] leafColors = leafData.Colors;
            if (!usingCustomLeafShader)
            {
                leafUvs = BuildLeafAtlas(leafData);
                leafColors = new Color32[leafData.Vertices.Length];
                for (int index = 0; index < leafColors.Length; index++)
                {
                    leafColors[index] = new Color32(255, 255, 255, 255);
                }
            }
            Mesh mesh = new Mesh();
            mesh.name = "CamoNetLeaves";
            mesh.hideFlags = HideFlags.DontSave;
            if (leafData.Vertices.Length > 65535)
            {
                mesh.indexFormat = IndexFormat.UInt32;
            }
            mesh.MarkDynamic();
            mesh.vertices = leafData.Vertices;
            mesh.normals = leafData.Normals;
            mesh.colors32 = leafColors;
            mesh.uv = leafUvs;
            mesh.subMeshCount = 1;
            mesh.SetTriangles(leafData.Triangles, 0);
            mesh.RecalculateBounds();

            if (leafMesh != null)
            {
                UnityEngine.Object.Destroy(leafMesh);
            }
            leafMesh = mesh;
            leafMeshFilter.sharedMesh = mesh;
            leafMeshRenderer.sharedMaterial = leafMaterial;
            leafMeshRenderer.enabled = true;
            leafObject.SetActive(true);
            leavesHiddenByMotion = false;
            leafBindingsReady = false;
        }

        /// <summary>
        /// Divides each leaf's shape, and its offset from its anchor, by the host's absolute world
        /// scale on each axis. After the host transform, a leaf keeps its built proportions and its
        /// anchor stays in place. Example: host scale (2, 1, 1), a centre at the anchor and a
        /// vertex 0.1 along x from it; the vertex becomes 0.05 local, which the host draws at 0.1.
        /// It does nothing when any axis scale is below 0.0001 or leaf ranges are missing.
        /// </summary>
        private void ApplyNonUniformLeafScale(CamoNetLeafMeshData leafData)
        {
            if (leafData == null || leafData.Vertices == null || leafData.Vertices.Length < CamoNetLeafBuilder.VerticesPerLeaf)
            {
                return;
            }
            Vector3 scale = transform.lossyScale;
            float sx = Mathf.Abs(scale.x);
            float sy = Mathf.Abs(scale.y);
            float sz = Mathf.Abs(scale.z);
            if (sx < 0.0001f || sy < 0.0001f || sz < 0.0001f)
            {
                return;
            }
            Vector3 inverse = new Vector3(1f / sx, 1f / sy, 1f / sz);
            int[] starts = leafData.LeafStarts;
            int[] counts = leafData.LeafCounts;
            if (starts == null || counts == null || starts.Length == 0)
            {
                return;
            }
            int leaves = starts.Length;
            for (int index = 0; index < leaves; index++)
            {
                int start = starts[index];
                int count = counts[index];
                Vector3 visualCenter = Vector3.zero;
                for (int sample = 0; sample < count; sample++)
                {
                    visualCenter += leafData.Vertices[start + sample];
                }
                visualCenter /= Mathf.Max(1, count);
                // Keep the leaf on its attachment point. Scaling the visual
                // polygon radially around its own centre would create a local offset.
                Vector3 anchor = leafData.Anchors != null && index < leafData.Anchors.Length
                    ? leafData.Anchors[index]
                    : visualCenter;
                // The centre's distance from the anchor is divided by the scale, while the anchor
                // itself is not moved.
                Vector3 targetVisualCenter = anchor + Vector3.Scale(visualCenter - anchor, inverse);
                for (int sample = 0; sample < count; sample++)
                {
                    int vertexIndex = start + sample;
                    Vector3 offset = leafData.Vertices[vertexIndex] - visualCenter;
                    leafData.Vertices[vertexIndex] = targetVisualCenter + Vector3.Scale(offset, inverse);
                }
            }
        }

        /// <summary>
        /// Creates the leaf child once under the host, on the same layer and without shadows.
        /// DestroyLeaves clears the reference, so the next BuildLeaves creates it again.
        /// </summary>
        private void EnsureLeafObject()
        {
            if (leafObject != null)
            {
                return;
            }
            leafObject = new GameObject(LeafObjectName);
            leafObject.hideFlags = HideFlags.DontSave;
            leafObject.layer = gameObject.layer;
            leafObject.transform.SetParent(transform, false);
            leafMeshFilter = leafObject.AddComponent<MeshFilter>();
            leafMeshRenderer = leafObject.AddComponent<MeshRenderer>();
            leafMeshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            leafMeshRenderer.receiveShadows = false;
        }

        /// <summary>
        /// Returns at once when a material exists. Otherwise it uses the library's leaf shader only
        /// if its name matches, and falls back to a chain of cut-out shaders otherwise.
        /// usingCustomLeafShader is decided here, so it changes only when the material is recreated
        /// after DestroyLeaves. Culling is off so leaves show from both sides.
        /// </summary>
        private bool EnsureLeafMaterial()
        {
            if (leafMaterial != null)
            {
                return true;
            }
            Shader customShader = CamoNetShaderLibrary.GetLeafShader();
            bool customLit = customShader != null && customShader.name == CamoNetShaderLibrary.LeafShaderName;
            Shader shader = customShader;
            if (!customLit)
            {
                // Cut-out fallback for the billboard meshes.
                shader = Shader.Find("KSP/Alpha/Cutoff");
                if (shader == null)
                {
                    shader = Shader.Find("Unlit/Transparent Cutout");
                }
                if (shader == null)
                {
                    shader = Shader.Find("Legacy Shaders/Transparent/Cutout/VertexLit");
                }
                if (shader == null)
                {
                    shader = Shader.Find("Sprites/Default");
                }
            }
            if (shader == null)
            {
                CamoNetLog.Error("No usable leaf shader.");
                return false;
            }

            usingCustomLeafShader = customLit;
            leafMaterial = new Material(shader);
            leafMaterial.name = customLit ? "CamoNetLeafMaterial" : "CamoNetLeafFallbackMaterial";
            leafMaterial.hideFlags = HideFlags.DontSave;
            leafMaterial.renderQueue = 2000;
            if (leafMaterial.HasProperty("_MainTex"))
            {
                leafMaterial.mainTexture = Texture2D.whiteTexture;
            }
            if (leafMaterial.HasProperty("_Color"))
            {
                leafMaterial.SetColor("_Color", Color.white);
            }
            if (leafMaterial.HasProperty("_Cutoff"))
            {
                leafMaterial.SetFloat("_Cutoff", 0.1f);
            }
            if (leafMaterial.HasProperty("_ZWrite"))
            {
                leafMaterial.SetInt("_ZWrite", 1);
            }
            if (leafMaterial.HasProperty("_Cull"))
            {
                leafMaterial.SetInt("_Cull", (int)CullMode.Off);
            }
            CamoNetLog.Info("leaf material: shader='" + shader.name + "'" + (customLit ? ", CullOff lit vertex-colour" : ", opaque cutout atlas"));
            return true;
        }

        /// <summary>
        /// Builds a 4096 by 1, point-filtered palette and returns UVs that point every vertex of a
        /// leaf at the texel holding that leaf's colour, read from its first vertex. Leaves with
        /// the same key share the texel of the first such colour, and unused texels stay opaque
        /// black. The previous atlas is destroyed and the new one becomes the leaf material's main
        /// texture.
        /// </summary>
        private Vector2[] BuildLeafAtlas(CamoNetLeafMeshData leafData)
        {
            if (leafAtlas != null)
            {
                UnityEngine.Object.Destroy(leafAtlas);
                leafAtlas = null;
            }
            const int width = 4096;
            Texture2D atlas = new Texture2D(width, 1, TextureFormat.RGBA32, false);
            atlas.name = "CamoNetLeafPalette";
            atlas.hideFlags = HideFlags.DontSave;
            atlas.filterMode = FilterMode.Point;
            atlas.wrapMode = TextureWrapMode.Clamp;
            Color32[] pixels = new Color32[width];
            for (int index = 0; index < pixels.Length; index++)
            {
                pixels[index] = new Color32(0, 0, 0, 255);
            }
            int[] starts = leafData.LeafStarts;
            int[] counts = leafData.LeafCounts;
            int leafCount = starts != null ? starts.Length : 0;
            Vector2[] uvs = new Vector2[leafData.Vertices.Length];
            Dictionary<int, int> paletteIndex = new Dictionary<int, int>(leafCount);
            int nextColorIndex = 0;
            for (int leaf = 0; leaf < leafCount; leaf++)
            {
                int start = starts[leaf];
                int count = counts[leaf];
                Color32 color = leafData.Colors[start];
                // Merge near colours by keeping the top four bits of each channel. This keeps
                // the palette within 4096 entries.
                int key = ((color.r >> 4) << 8) | ((color.g >> 4) << 4) | (color.b >> 4);
                // Example: colour (200, 100, 50) gives 12, 6 and 3, so the key is 12*256 + 6*16 +
                // 3 = 3171. The first new key takes texel 0, the next texel 1, and so on. Keys fit
                // in twelve bits, so there are at most 4096 distinct entries.
                if (!paletteIndex.TryGetValue(key, out int colorIndex))
                {
                    colorIndex = nextColorIndex < width ? nextColorIndex : width - 1;
                    nextColorIndex++;
                    paletteIndex.Add(key, colorIndex);
                    pixels[colorIndex] = new Color32(color.r, color.g, color.b, 255);
                }
                // Sampling the texel centre, (index + 0.5) / 4096 across and 0.5 down, keeps point
                // filtering on the intended entry.
                Vector2 uv = new Vector2((colorIndex + 0.5f) / width, 0.5f);
                for (int offset = 0; offset < count; offset++)
                {
                    uvs[start + offset] = uv;
                }
            }
            atlas.SetPixels32(pixels);
            // Uploads the pixels without generating mipmaps, and keeps the texture readable.
            atlas.Apply(false, false);
            leafAtlas = atlas;
            if (leafMaterial != null)
            {
                leafMaterial.mainTexture = atlas;
            }
            return uvs;
        }

        /// <summary>
        /// Destroying the leaf object also removes its filter and renderer, so only their
        /// references need clearing. The material is destroyed too, so the next build chooses its
        /// shader again.
        /// </summary>
        private void DestroyLeaves()
        {
            if (leafObject != null)
            {
                UnityEngine.Object.Destroy(leafObject);
                leafObject = null;
            }
            if (leafMesh != null)
            {
                UnityEngine.Object.Destroy(leafMesh);
                leafMesh = null;
            }
            if (leafMaterial != null)
            {
                UnityEngine.Object.Destroy(leafMaterial);
                leafMaterial = null;
            }
            if (leafAtlas != null)
            {
                UnityEngine.Object.Destroy(leafAtlas);
                leafAtlas = null;
            }
            leafMeshFilter = null;
            leafMeshRenderer = null;
        }

        /// <summary>
        /// True while leaves are hidden for motion and have not yet been rebuilt.
        /// </summary>
        internal bool LeavesHidden
        {
            get { return leavesHiddenByMotion; }
        }

        /// <summary>
        /// Binds each front vertex of the rest surface, once per component, to the source renderer
        /// whose captured vertex lies nearest. Source vertices are bucketed into 0.1-unit cells.
        /// For each net vertex, cubes of radius 0 to 3 cells are scanned, and the search stops at
        /// the first radius containing any source vertex, taking the nearest within that cube. Only
        /// an empty 7 by 7 by 7 cube falls back to scanning every source vertex. It returns false,
        /// without marking ready, when the part, data or capture is missing.
        /// </summary>
        internal bool EnsureDynamicBindings()
        {
            if (groupRoot)
            {
                // Each child owns its own source bindings; root per-frame updates
                // are no-ops and should not build a degenerate group-wide binding.
                return false;
            }
            if (dynamicBindingsReady)
            {
                return true;
            }
            if (boundPart == null || surfaceData == null)
            {
                return false;
            }
            CamoNetPartMesh source = CamoNetPartMesh.Capture(boundPart, boundPart.transform);
            if (source == null || source.Vertices.Length == 0 || source.Sources == null)
            {
                return false;
            }

            // Every posed source vertex remembers the renderer MeshFilter that
            // produced it.
            MeshFilter[] sourceFilters = new MeshFilter[source.Vertices.Length];
            Matrix4x4[] sourceBuildMatrices = new Matrix4x4[source.Vertices.Length];
            // Each source names a contiguous range of capture vertices. Indices outside the
            // capture are ignored, and uncovered vertices keep a null filter.
            for (int sourceIndex = 0; sourceIndex < source.Sources.Count; sourceIndex++)
            {
                CamoNetSourceMesh info = source.Sources[sourceIndex];
                for (int vi = 0; vi < info.VertexCount; vi++)
                {
                    int index = info.VertexStart + vi;
                    if (index >= 0 && index < sourceFilters.Length)
                    {
                        sourceFilters[index] = info.Filter;
                        sourceBuildMatrices[index] = info.ToSpace;
                    }
                }
            }

            Dictionary<Vector3Int, List<int>> cells = new Dictionary<Vector3Int, List<int>>(source.Vertices.Length);
            for (int index = 0; index < source.Vertices.Length; index++)
            {
                Vector3Int key = Cell(source.Vertices[index], 0.1f);
                List<int> bucket;
                if (!cells.TryGetValue(key, out bucket))
                {
                    bucket = new List<int>(8);
                    cells.Add(key, bucket);
                }
                bucket.Add(index);
            }

            int frontCount = surfaceData.Vertices.Length;
            bindingFilters = new MeshFilter[frontCount];
            bindingBuildMatrices = new Matrix4x4[frontCount];
            // Clones, so later re-poses never write back into surfaceData.
            baseFrontPositions = (Vector3[])surfaceData.Vertices.Clone();
            baseFrontNormals = (Vector3[])surfaceData.Normals.Clone();
            for (int bi = 0; bi < frontCount; bi++)
            {
                Vector3 point = surfaceData.Vertices[bi];
                Vector3Int center = Cell(point, 0.1f);
                int best = -1;
                float bestDistance = float.MaxValue;
                // Normal envelopes are push-offs of the source vertex. Search upward
                // until a candidate is found; never force every distant vertex through
                // source.Vertices[0], which produces the global wave artefact.
                for (int radius = 0; radius <= 3 && best < 0; radius++)
                {
                    for (int dz = -radius; dz <= radius; dz++)
                    {
                        for (int dy = -radius; dy <= radius; dy++)
                        {
                            for (int dx = -radius; dx <= radius; dx++)
                            {
                                List<int> bucket;
                                if (!cells.TryGetValue(new Vector3Int(center.x + dx, center.y + dy, center.z + dz), out bucket))
                                {
                                    continue;
                                }
                                for (int bucketIndex = 0; bucketIndex < bucket.Count; bucketIndex++)
                                {
                                    int candidate = bucket[bucketIndex];
                                    float distance = (source.Vertices[candidate] - point).sqrMagnitude;
                                    if (distance < bestDistance)
                                    {
                                        bestDistance = distance;
                                        best = candidate;
                                    }
                                }
                            }
                        }
                    }
                }
                // Brute-force fallback for net vertices that are far from every source vertex.
                if (best < 0)
                {
                    for (int candidate = 0; candidate < source.Vertices.Length; candidate++)
                    {
                        float distance = (source.Vertices[candidate] - point).sqrMagnitude;
                        if (distance < bestDistance)
                        {
                            bestDistance = distance;
                            best = candidate;
                        }
                    }
                }
                if (best >= 0)
                {
                    bindingFilters[bi] = sourceFilters[best];
                    bindingBuildMatrices[bi] = sourceBuildMatrices[best];
                }
            }
            dynamicBindingsReady = true;
            CamoNetLog.Info("dynamic bindings prepared for '" + boundPart.partName + "': " + frontCount + " net vertices.");
            return true;
        }

        /// <summary>
        /// For each distinct bound renderer, computes its current matrix into part space and the
        /// change from its capture matrix, then moves every rest vertex and normal by its
        /// renderer's change. Vertices without a renderer keep their rest values. When every
        /// renderer's matrix is within 0.0005 per element of its capture matrix, nothing is written
        /// and it returns false. Otherwise the back copy is mirrored, the mesh is flagged as
        /// deformed, and the leaves follow.
        /// </summary>
        internal bool UpdateRigidTransforms()
        {
            if (groupRoot)
            {
                return false;
            }
            if (!EnsureDynamicBindings() || boundPart == null || generatedMesh == null || bindingFilters == null)
            {
                return false;
            }

            int frontCount = surfaceData.Vertices.Length;
            Dictionary<int, Matrix4x4> posedMatrices = new Dictionary<int, Matrix4x4>();
            Dictionary<int, bool> changes = new Dictionary<int, bool>();
            bool changed = false;
            for (int bi = 0; bi < frontCount; bi++)
            {
                MeshFilter filter = bindingFilters[bi];
                if (filter == null)
                {
                    continue;
                }
                int filterId = filter.GetInstanceID();
                // Each renderer's matrices are computed once per call, keyed by instance id,
                // however many vertices share it.
                if (!posedMatrices.ContainsKey(filterId))
                {
                    Matrix4x4 posed = boundPart.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                    Matrix4x4 build = bindingBuildMatrices[bi];
                    bool matrixChanged = !MatrixApproximately(posed, build);
                    // build.inverse undoes the capture-time placement and posed applies the
                    // current one. A renderer that is now 0.2 higher along y in part space moves
                    // its vertices 0.2 along y.
                    posedMatrices[filterId] = posed * build.inverse;
                    changes[filterId] = matrixChanged;
                    changed = changed || matrixChanged;
                }
            }
            if (!changed)
            {
                return false;
            }

            int vertexCount = doubleSidedGeometry ? frontCount * 2 : frontCount;
            if (dynamicVertexBuffer == null || dynamicVertexBuffer.Length != vertexCount)
            {
                dynamicVertexBuffer = new Vector3[vertexCount];
                dynamicNormalBuffer = new Vector3[vertexCount];
            }
            Vector3[] vertices = dynamicVertexBuffer;
            Vector3[] normals = dynamicNormalBuffer;
            for (int i = 0; i < frontCount; i++)
            {
                Vector3 baseVertex = baseFrontPositions[i];
                Vector3 baseNormal = baseFrontNormals[i];
                MeshFilter filter = bindingFilters[i];
                Matrix4x4 transform;
                if (filter != null && posedMatrices.TryGetValue(filter.GetInstanceID(), out transform))
                {
                    baseVertex = transform.MultiplyPoint3x4(baseVertex);
                    // Normals are renormalised because the matrix can carry scale.
                    baseNormal = transform.MultiplyVector(baseNormal).normalized;
                }
                vertices[i] = baseVertex;
                normals[i] = baseNormal;
            }
            // The back copy mirrors the updated front with negated normals, matching the layout
            // BuildMesh produced.
            if (doubleSidedGeometry)
            {
                for (int i = 0; i < frontCount; i++)
                {
                    vertices[frontCount + i] = vertices[i];
                    normals[frontCount + i] = -normals[i];
                }
            }

            generatedMesh.vertices = vertices;
            generatedMesh.normals = normals;
            generatedMesh.RecalculateBounds();
            meshDeformed = true;

            UpdateLeafTransforms();
            return true;
        }

        /// <summary>
        /// Re-poses each leaf from its snapshot by the change in its bound renderer's matrix since
        /// the leaves were bound. Leaves without a renderer keep the snapshot. It is skipped when
        /// there is no leaf mesh or the leaves are hidden. If binding fails, the leaves are hidden,
        /// so showing them later rebuilds them.
        /// </summary>
        private void UpdateLeafTransforms()
        {
            if (leafMesh == null || leavesHiddenByMotion)
            {
                return;
            }
            if (!EnsureLeafBindings())
            {
                SetLeavesVisible(false);
                return;
            }

            int vertexCount = leafMesh.vertexCount;
            if (leafVertexBuffer == null || leafVertexBuffer.Length != vertexCount)
            {
                leafVertexBuffer = new Vector3[vertexCount];
                leafNormalBuffer = new Vector3[vertexCount];
            }
            Vector3[] dynamicVertices = leafVertexBuffer;
            Vector3[] dynamicNormals = leafNormalBuffer;

            int leafCount = leafBindingFilters.Length;
            for (int leaf = 0; leaf < leafCount; leaf++)
            {
                MeshFilter filter = leafBindingFilters[leaf];
                Matrix4x4 transform = Matrix4x4.identity;
                if (filter != null)
                {
                    transform = boundPart.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix * leafBindingBuildMatrices[leaf].inverse;
                }
                // When the range arrays are short, a leaf's range falls back to fixed-size slots
                // of VerticesPerLeaf vertices.
                int start = leafStarts != null && leaf < leafStarts.Length ? leafStarts[leaf] : leaf * CamoNetLeafBuilder.VerticesPerLeaf;
                int count = leafCounts != null && leaf < leafCounts.Length ? leafCounts[leaf] : CamoNetLeafBuilder.VerticesPerLeaf;
                for (int offset = 0; offset < count; offset++)
                {
                    int vertexIndex = start + offset;
                    dynamicVertices[vertexIndex] = transform.MultiplyPoint3x4(leafBaseVertices[vertexIndex]);
                    dynamicNormals[vertexIndex] = transform.MultiplyVector(leafBaseNormals[vertexIndex]).normalized;
                }
            }

            leafMesh.vertices = dynamicVertices;
            leafMesh.normals = dynamicNormals;
            leafMesh.RecalculateBounds();
        }

        /// <summary>
        /// Binds every leaf to the renderer of the nearest front vertex that has one, using the
        /// same 0.1-unit cell search. It requires vertex bindings, leaf range arrays of equal
        /// nonzero length, and a surface mesh holding all front vertices. It reads the surface
        /// mesh's current, possibly posed, vertices and keeps the current leaf mesh as the
        /// snapshot. It records each renderer's current matrix, so later leaf deltas start from
        /// this moment.
        /// </summary>
        private bool EnsureLeafBindings()
        {
            if (leafBindingsReady)
            {
                return true;
            }
            if (leafMesh == null || surfaceData == null || bindingFilters == null)
            {
                return false;
            }
            if (leafStarts == null || leafCounts == null || leafStarts.Length == 0 || leafStarts.Length != leafCounts.Length)
            {
                return false;
            }
            int leafCount = leafStarts.Length;
            int frontCount = surfaceData.Vertices.Length;
            if (generatedMesh == null || generatedMesh.vertexCount < frontCount)
            {
                return false;
            }

            Vector3[] frontVertices = generatedMesh.vertices;
            Dictionary<Vector3Int, List<int>> cells = new Dictionary<Vector3Int, List<int>>(frontCount);
            for (int index = 0; index < frontCount; index++)
            {
                // Only vertices that follow a renderer are candidates, so a leaf cannot bind to a
                // vertex that never moves.
                if (bindingFilters[index] == null)
                {
                    continue;
                }
                Vector3Int key = Cell(frontVertices[index], 0.1f);
                List<int> bucket;
                if (!cells.TryGetValue(key, out bucket))
                {
                    bucket = new List<int>(8);
                    cells.Add(key, bucket);
                }
                bucket.Add(index);
            }

            Vector3[] leafVertices = leafMesh.vertices;
            Vector3[] leafNormals = leafMesh.normals;
            // These arrays are kept as the snapshot. UpdateLeafTransforms writes into separate
            // buffers, so the snapshot is never overwritten.
            leafBaseVertices = leafVertices;
            leafBaseNormals = leafNormals;
            leafBindingFilters = new MeshFilter[leafCount];
            leafBindingBuildMatrices = new Matrix4x4[leafCount];
            for (int leaf = 0; leaf < leafCount; leaf++)
            {
                int start = leafStarts[leaf];
                int count = leafCounts[leaf];
                Vector3 center = Vector3.zero;
                for (int offset = 0; offset < count; offset++)
                {
                    center += leafVertices[start + offset];
                }
                center /= Mathf.Max(1, count);

                Vector3Int key = Cell(center, 0.1f);
                int best = -1;
                float bestDistance = float.MaxValue;
                for (int radius = 0; radius <= 3 && best < 0; radius++)
                {
                    for (int dz = -radius; dz <= radius; dz++)
                    {
                        for (int dy = -radius; dy <= radius; dy++)
                        {
                            for (int dx = -radius; dx <= radius; dx++)
                            {
                                List<int> bucket;
                                if (!cells.TryGetValue(new Vector3Int(key.x + dx, key.y + dy, key.z + dz), out bucket))
                                {
                                    continue;
                                }
                                for (int bucketIndex = 0; bucketIndex < bucket.Count; bucketIndex++)
                                {
                                    int candidate = bucket[bucketIndex];
                                    float distance = (frontVertices[candidate] - center).sqrMagnitude;
                                    if (distance < bestDistance)
                                    {
                                        bestDistance = distance;
                                        best = candidate;
                                    }
                                }
                            }
                        }
                    }
                }
                if (best < 0)
                {
                    for (int candidate = 0; candidate < frontCount; candidate++)
                    {
                        if (bindingFilters[candidate] == null)
                        {
                            continue;
                        }
                        float distance = (frontVertices[candidate] - center).sqrMagnitude;
                        if (distance < bestDistance)
                        {
                            bestDistance = distance;
                            best = candidate;
                        }
                    }
                }
                if (best >= 0)
                {
                    MeshFilter filter = bindingFilters[best];
                    leafBindingFilters[leaf] = filter;
                    if (filter != null)
                    {
                        leafBindingBuildMatrices[leaf] = boundPart.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                    }
                }
            }
            leafBindingsReady = true;
            return true;
        }

        /// <summary>
        /// A root forwards to each live piece before toggling its own object. This is needed
        /// because the pieces hang under renderer transforms and are not affected by the root
        /// object's active state.
        /// </summary>
        internal void SetVisible(bool visible)
        {
            if (groupRoot)
            {
                if (groupPieces != null)
                {
                    for (int index = 0; index < groupPieces.Count; index++)
                    {
                        if (groupPieces[index] != null)
                        {
                            groupPieces[index].SetVisible(visible);
                        }
                    }
                }
                if (gameObject != null)
                {
                    gameObject.SetActive(visible);
                }
                return;
            }
            if (gameObject != null)
            {
                gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// A root forwards to its pieces. Hiding sets the motion flag and deactivates the leaf
        /// object. Showing rebuilds the leaves for the current pose if they were hidden for motion,
        /// and otherwise just reactivates the object.
        /// </summary>
        internal void SetLeavesVisible(bool visible)
        {
            if (groupRoot)
            {
                if (groupPieces != null)
                {
                    for (int index = 0; index < groupPieces.Count; index++)
                    {
                        if (groupPieces[index] != null)
                        {
                            groupPieces[index].SetLeavesVisible(visible);
                        }
                    }
                }
                return;
            }
            if (visible)
            {
                if (leavesHiddenByMotion)
                {
                    RebuildLeavesForCurrentPose();
                }
                else if (leafObject != null)
                {
                    leafObject.SetActive(true);
                }
                return;
            }
            leavesHiddenByMotion = true;
            if (leafObject != null)
            {
                leafObject.SetActive(false);
            }
        }

        /// <summary>
        /// Builds new leaves from the first surfaceData.Vertices.Length vertices and normals of the
        /// current mesh, which are the front half, together with the rest UVs, triangles and
        /// boundary loops. The hidden and bound flags are reset and the deformed flag is set before
        /// the checks, so they change even when it returns early.
        /// </summary>
        internal void RebuildLeavesForCurrentPose()
        {
            leavesHiddenByMotion = false;
            leafBindingsReady = false;
            meshDeformed = true;
            if (surfaceData == null || currentParameters == null || generatedMesh == null || generatedMesh.vertexCount < surfaceData.Vertices.Length)
            {
                return;
            }

            int count = surfaceData.Vertices.Length;
            Vector3[] currentVertices = generatedMesh.vertices;
            Vector3[] currentNormals = generatedMesh.normals;
            Vector3[] vertices = new Vector3[count];
            Vector3[] normals = new Vector3[count];
            Array.Copy(currentVertices, vertices, count);
            Array.Copy(currentNormals, normals, count);
            CamoNetMeshData frontData = new CamoNetMeshData
            {
                Vertices = vertices,
                Normals = normals,
                Uvs = surfaceData.Uvs,
                Triangles = surfaceData.Triangles,
                Bounds = CamoNetPartMesh.ComputeBounds(vertices),
                OpenBoundaryLoops = surfaceData.OpenBoundaryLoops
            };
            // Leaves are generated from the current deformed fairing snapshot.
            BuildLeaves(frontData, currentParameters, leafSizeCompensation);
        }

        /// <summary>
        /// Maps a point to integer grid coordinates by flooring each component over size. With size
        /// 0.1, the point (0.25, -0.05, 0.37) falls in cell (2, -1, 3).
        /// </summary>
        private static Vector3Int Cell(Vector3 point, float size)
        {
            return new Vector3Int(
                Mathf.FloorToInt(point.x / size),
                Mathf.FloorToInt(point.y / size),
                Mathf.FloorToInt(point.z / size));
        }

        /// <summary>
        /// True only when all sixteen elements differ by less than 0.0005.
        /// </summary>
        private static bool MatrixApproximately(Matrix4x4 a, Matrix4x4 b)
        {
            const float epsilon = 0.0005f;
            return Mathf.Abs(a.m00 - b.m00) < epsilon &&
                Mathf.Abs(a.m01 - b.m01) < epsilon &&
                Mathf.Abs(a.m02 - b.m02) < epsilon &&
                Mathf.Abs(a.m03 - b.m03) < epsilon &&
                Mathf.Abs(a.m10 - b.m10) < epsilon &&
                Mathf.Abs(a.m11 - b.m11) < epsilon &&
                Mathf.Abs(a.m12 - b.m12) < epsilon &&
                Mathf.Abs(a.m13 - b.m13) < epsilon &&
                Mathf.Abs(a.m20 - b.m20) < epsilon &&
                Mathf.Abs(a.m21 - b.m21) < epsilon &&
                Mathf.Abs(a.m22 - b.m22) < epsilon &&
                Mathf.Abs(a.m23 - b.m23) < epsilon &&
                Mathf.Abs(a.m30 - b.m30) < epsilon &&
                Mathf.Abs(a.m31 - b.m31) < epsilon &&
                Mathf.Abs(a.m32 - b.m32) < epsilon &&
                Mathf.Abs(a.m33 - b.m33) < epsilon;
        }

        /// <summary>
        /// A root destroys each piece's game object, because the pieces are not its children, and
        /// then clears the list. A piece frees its leaves, detaches its mesh from the filter and
        /// destroys the mesh and material it created.
        /// </summary>
        private void OnDestroy()
        {
            if (groupRoot)
            {
                if (groupPieces != null)
                {
                    for (int index = 0; index < groupPieces.Count; index++)
                    {
                        if (groupPieces[index] != null)
                        {
                            UnityEngine.Object.Destroy(groupPieces[index].gameObject);
                        }
                    }
                    groupPieces.Clear();
                }
                return;
            }
            DestroyLeaves();
            if (meshFilter != null && meshFilter.sharedMesh == generatedMesh)
            {
                meshFilter.sharedMesh = null;
            }
            if (generatedMesh != null)
            {
                UnityEngine.Object.Destroy(generatedMesh);
                generatedMesh = null;
            }
            if (generatedMaterial != null)
            {
                UnityEngine.Object.Destroy(generatedMaterial);
                generatedMaterial = null;
            }
        }
    }
}
