using System.Collections.Generic;
using UnityEngine;

namespace CamoNet
{
    /// <summary>
    /// Sweep selection in the editor. While Space is held, a ray from the scene camera through the
    /// mouse finds the nearest part surface, and every part whose geometry comes within the
    /// selection radius of that point becomes a highlighted candidate. Enter (or the panel's commit
    /// button) adds or removes the nets of the candidates and their symmetry counterparts; the mode
    /// stays on until ESC.
    /// </summary>
    internal sealed class CamoNetSelectionController
    {
        private readonly CamoNetAddon addon;
        private readonly List<Part> candidates = new List<Part>();
        /// <summary>
        /// Scene parts and their world-space geometry, captured when Space goes down so a held key
        /// does not capture every part again each frame.
        /// </summary>
        private List<Part> sceneParts;
        private CamoNetPartMesh[] sceneMeshes;

        internal CamoNetSelectionController(CamoNetAddon addon, CamoNetSelectionPurpose purpose)
        {
            this.addon = addon;
            Purpose = purpose;
        }

        internal CamoNetSelectionPurpose Purpose { get; private set; }

        internal bool HasCandidates { get { return candidates.Count > 0; } }

        internal void Tick()
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                addon.EndSelection();
                return;
            }
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                Commit();
                return;
            }
            // GetKeyDown also catches a tap whose press and release fall in the same frame.
            if (Input.GetKey(KeyCode.Space) || Input.GetKeyDown(KeyCode.Space))
            {
                Sweep();
            }
        }

        internal void Commit()
        {
            if (candidates.Count == 0)
            {
                return;
            }
            int changed = 0;
            for (int i = 0; i < candidates.Count; i++)
            {
                changed += Purpose == CamoNetSelectionPurpose.Add
                    ? CamoNetCoverage.AddNetWithSymmetry(candidates[i])
                    : CamoNetCoverage.RemoveNetWithSymmetry(candidates[i]);
            }
            addon.CurrentPart = candidates[candidates.Count - 1];
            int selected = candidates.Count;
            ClearHighlights();
            candidates.Clear();
            addon.StatusMessage = Purpose == CamoNetSelectionPurpose.Add
                ? "已提交 " + selected + " 个部件：" + changed + " 个部件覆盖了网。"
                : "已提交 " + selected + " 个部件：" + changed + " 个部件移除了网。";
            ScreenMessages.PostScreenMessage("CamoNet：" + addon.StatusMessage, 3f, ScreenMessageStyle.UPPER_CENTER);
            CamoNetLog.Info("selection committed: purpose=" + Purpose + ", parts=" + selected + ", changed=" + changed + ".");
        }

        internal void Dispose()
        {
            ClearHighlights();
            candidates.Clear();
        }

        private void Sweep()
        {
            Camera camera = Camera.main;
            if (camera == null)
            {
                return;
            }
            if (sceneParts == null || Input.GetKeyDown(KeyCode.Space))
            {
                sceneParts = CamoNetCoverage.GetSceneParts();
                sceneMeshes = new CamoNetPartMesh[sceneParts.Count];
                for (int i = 0; i < sceneParts.Count; i++)
                {
                    sceneMeshes[i] = CamoNetPartMesh.Capture(sceneParts[i], null);
                }
            }
            List<Part> parts = sceneParts;
            CamoNetPartMesh[] meshes = sceneMeshes;
            Ray ray = camera.ScreenPointToRay(Input.mousePosition);
            float nearest = float.MaxValue;
            for (int i = 0; i < parts.Count; i++)
            {
                if (meshes[i] == null)
                {
                    continue;
                }
                Vector3[] v = meshes[i].Vertices;
                int[] t = meshes[i].Triangles;
                for (int k = 0; k + 2 < t.Length; k += 3)
                {
                    float distance;
                    if (RayHitsTriangle(ray, v[t[k]], v[t[k + 1]], v[t[k + 2]], out distance) && distance < nearest)
                    {
                        nearest = distance;
                    }
                }
            }
            // Empty space under the mouse selects nothing.
            if (nearest == float.MaxValue)
            {
                return;
            }
            Vector3 hit = ray.GetPoint(nearest);
            float radius = CamoNetGlobalSettings.Instance.SelectionRadius;
            for (int i = 0; i < parts.Count; i++)
            {
                if (meshes[i] == null || candidates.Contains(parts[i]) || DistanceToMesh(hit, meshes[i]) > radius)
                {
                    continue;
                }
                candidates.Add(parts[i]);
                parts[i].SetHighlight(true, false);
                CamoNetLog.Info("selection candidate: '" + parts[i].partName + "' (" + candidates.Count + ").");
            }
        }

        private void ClearHighlights()
        {
            for (int i = 0; i < candidates.Count; i++)
            {
                if (candidates[i] != null)
                {
                    candidates[i].SetHighlight(false, false);
                }
            }
        }

        /// <summary>
        /// Möller–Trumbore test from either side; distance is along the ray and must be ahead of its
        /// origin.
        /// </summary>
        private static bool RayHitsTriangle(Ray ray, Vector3 a, Vector3 b, Vector3 c, out float distance)
        {
            distance = 0f;
            Vector3 edge1 = b - a;
            Vector3 edge2 = c - a;
            Vector3 p = Vector3.Cross(ray.direction, edge2);
            float determinant = Vector3.Dot(edge1, p);
            if (Mathf.Abs(determinant) < 1e-9f)
            {
                return false;
            }
            float inverse = 1f / determinant;
            Vector3 s = ray.origin - a;
            float u = Vector3.Dot(s, p) * inverse;
            if (u < 0f || u > 1f)
            {
                return false;
            }
            Vector3 q = Vector3.Cross(s, edge1);
            float w = Vector3.Dot(ray.direction, q) * inverse;
            if (w < 0f || u + w > 1f)
            {
                return false;
            }
            distance = Vector3.Dot(edge2, q) * inverse;
            return distance > 0f;
        }

        private static float DistanceToMesh(Vector3 point, CamoNetPartMesh mesh)
        {
            float best = float.MaxValue;
            for (int k = 0; k + 2 < mesh.Triangles.Length; k += 3)
            {
                best = Mathf.Min(best, CamoNetContactProbe.PointTriangleDistanceSquared(point, mesh.Vertices[mesh.Triangles[k]], mesh.Vertices[mesh.Triangles[k + 1]], mesh.Vertices[mesh.Triangles[k + 2]]));
            }
            return Mathf.Sqrt(best);
        }
    }
}
