/*
 * Decides which parts have moving geometry and keeps their camouflage nets in step with it during
 * flight. The classifier picks a mode from module type names, configured module names and any
 * Animation or Animator components. On each call the scheduler throttles itself, collects enabled
 * nets whose mode is not None, and ticks each controller at an interval set by camera distance,
 * within a per-call time budget. Incremental controllers move rigid net pieces through the
 * visual's bindings. Rebuild controllers, and incremental ones whose bindings fail, compare a
 * geometry fingerprint and request a full rebuild when it changes. Leaves can be hidden during
 * motion and return 0.75 s after it stops.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CamoNet
{
    internal static class CamoNetDynamicClassifier
    {
        /// <summary>
        /// Rebuild wins over Incremental: incremental tokens are tested only for modules that
        /// matched no rebuild token, and a later incremental match cannot clear the rebuild flag.
        /// For example, a part with both a gimbal module and a deployable module returns Rebuild.
        /// The animation check runs only when no module matched, and it includes inactive children.
        /// </summary>
        internal static CamoNetDynamicMode Classify(Part part)
        {
            if (part == null) return CamoNetDynamicMode.None;
            bool incremental = false, rebuild = false;
            for (int i = 0; i < part.Modules.Count; i++)
            {
                var module = part.Modules[i]; if (module == null) continue;
                // Both the runtime type name and the configured module name are tested, so a token
                // in either one counts.
                string type = module.GetType().Name ?? string.Empty, name = module.moduleName ?? string.Empty;
                if (IsRebuildName(type) || IsRebuildName(name)) rebuild = true;
                else if (IsIncrementalName(type) || IsIncrementalName(name)) incremental = true;
            }
            if (rebuild) return CamoNetDynamicMode.Rebuild;
            if (incremental) return CamoNetDynamicMode.Incremental;
            if (part.GetComponentInChildren<Animation>(true) != null || part.GetComponentInChildren<Animator>(true) != null)
                return CamoNetDynamicMode.Rebuild;
            return CamoNetDynamicMode.None;
        }
        internal static bool IsDynamic(Part part) { return Classify(part) != CamoNetDynamicMode.None; }
        /// <summary>
        /// Returns on the first matching module. Every token here is also an incremental token, so
        /// such parts classify as Incremental unless a rebuild token also matches.
        /// </summary>
        internal static bool IsLandingGear(Part part)
        {
            if (part == null) return false;
            for (int i = 0; i < part.Modules.Count; i++)
            {
                var module = part.Modules[i]; if (module == null) continue;
                string type = module.GetType().Name ?? string.Empty, name = module.moduleName ?? string.Empty;
                if (IsLandingGearName(type) || IsLandingGearName(name)) return true;
            }
            return false;
        }
        private static bool IsLandingGearName(string name)
        {
            return Contains(name, "LandingGear") || Contains(name, "LandingLeg") || Contains(name, "WheelDeployment")
                || Contains(name, "WheelBase") || Contains(name, "WheelBogey") || Contains(name, "WheelSuspension")
                || Contains(name, "WheelMotor") || Contains(name, "WheelBrakes") || Contains(name, "WheelSteering");
        }
        private static bool IsRebuildName(string name)
        {
            // Matching is a case-insensitive substring test, so "Deployable" matches any module
            // whose type or name contains it anywhere.
            return Contains(name, "DeployableSolarPanel") || Contains(name, "ProceduralFairing") || Contains(name, "Deployable") || Contains(name, "AnimateGeneric");
        }
        private static bool IsIncrementalName(string name)
        {
            return Contains(name, "ModuleGimbal") || Contains(name, "Robotic") || Contains(name, "Servo") || Contains(name, "Rotor") || Contains(name, "Piston") || Contains(name, "Hinge") || Contains(name, "ControlSurface") || Contains(name, "AeroSurface")
                || Contains(name, "LandingGear") || Contains(name, "LandingLeg") || Contains(name, "WheelBase") || Contains(name, "WheelDeployment") || Contains(name, "WheelSuspension") || Contains(name, "WheelBogey") || Contains(name, "WheelMotor") || Contains(name, "WheelSteering") || Contains(name, "WheelBrakes");
        }
        /// <summary>
        /// Uses the same surface tokens as the incremental list, but skips the null check on the
        /// module list differently from the other scans.
        /// </summary>
        internal static bool IsWingPart(Part part)
        {
            if (part == null || part.Modules == null) return false;
            for (int i = 0; i < part.Modules.Count; i++) {
                var m = part.Modules[i]; if (m == null) continue;
                string type = m.GetType().Name ?? string.Empty, name = m.moduleName ?? string.Empty;
                if (Contains(type, "ControlSurface") || Contains(type, "AeroSurface") ||
                    Contains(name, "ControlSurface") || Contains(name, "AeroSurface")) return true;
            }
            return false;
        }
        /// <summary>
        /// A null or empty value never matches. The ordinal ignore-case comparison keeps the result
        /// independent of the current culture.
        /// </summary>
        private static bool Contains(string value, string token) { return !string.IsNullOrEmpty(value) && value.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0; }
    }

    /// <summary>
    /// Per-net state for one part. Mode is fixed when the controller is built, so later module
    /// changes do not alter it.
    /// </summary>
    internal sealed class CamoNetDynamicController
    {
        internal readonly CamoNetDynamicMode Mode;
        /// <summary>
        /// Unscaled time before which the scheduler skips this controller. The scheduler writes it,
        /// and Reset sets it to 0 so the next scan runs the controller.
        /// </summary>
        internal float NextCheckAt;
        private readonly CamoNetPartModule module;
        private CamoNetDynamicFingerprint fingerprint;
        /// <summary>
        /// Unscaled time of the last detected motion or successful rebuild. Hidden leaves are shown
        /// again once 0.75 s have passed since it.
        /// </summary>
        private float lastMotionAt;
        /// <summary>
        /// Once set, an incremental controller takes the fingerprint path until Reset clears it.
        /// </summary>
        private bool fallbackRebuild;

        internal CamoNetDynamicController(CamoNetPartModule module)
        {
            this.module = module;
            Mode = CamoNetDynamicClassifier.Classify(module != null ? module.part : null);
            lastMotionAt = Time.unscaledTime;
        }

        internal void Tick(float now, bool simplified)
        {
            if (module == null || !module.netEnabled || module.visual == null) return;
            if (Mode == CamoNetDynamicMode.Incremental && !fallbackRebuild)
            {
                var visual = module.visual;
                // When bindings cannot be made, the controller switches to full rebuilds and
                // captures the current geometry as the baseline, so no rebuild fires until
                // something actually moves.
                if (!visual.EnsureDynamicBindings())
                {
                    CamoNetLog.Warn("Dynamic bindings unavailable for '" + module.part.partName + "'; falling back to full rebuilds.");
                    fallbackRebuild = true; fingerprint = new CamoNetDynamicFingerprint(module.part);
                }
                else
                {
                    // A true result means a rigid piece moved. Example: now = 10.0 and last motion
                    // at 9.2 gives 0.8 > 0.75, so hidden leaves are shown again.
                    if (visual.UpdateRigidTransforms()) { lastMotionAt = now; if (simplified) visual.SetLeavesVisible(false); }
                    else if (now - lastMotionAt > 0.75f && visual.LeavesHidden) visual.SetLeavesVisible(true);
                    // Returning here keeps the incremental path from also running the fingerprint
                    // comparison.
                    return;
                }
            }

            // The fingerprint is captured lazily, so the first tick after creation or Reset always
            // sees no change.
            if (fingerprint == null) fingerprint = new CamoNetDynamicFingerprint(module.part);
            if (fingerprint.HasChanged(module.part))
            {
                // The motion time and leaf hiding are applied only when the rebuild reports
                // success. This method does not refresh the fingerprint; OnVisualRebuilt does.
                if (CamoNetCoverage.RebuildDynamic(module))
                {
                    lastMotionAt = now;
                    if (simplified && module.visual != null) module.visual.SetLeavesVisible(false);
                    CamoNetLog.Info("dynamic full rebuild: '" + module.part.partName + "'.");
                }
            }
            else if (module.visual != null && now - lastMotionAt > 0.75f && module.visual.LeavesHidden)
                module.visual.SetLeavesVisible(true);
        }
        /// <summary>
        /// Takes the rebuilt geometry as the new baseline and restarts the leaf-reveal timer.
        /// </summary>
        internal void OnVisualRebuilt() { fingerprint = new CamoNetDynamicFingerprint(module != null ? module.part : null); lastMotionAt = Time.unscaledTime; }
        /// <summary>
        /// Clears the fallback so the bindings are tried again, and drops the fingerprint so it is
        /// recaptured on the next tick.
        /// </summary>
        internal void Reset() { fingerprint = null; fallbackRebuild = false; lastMotionAt = Time.unscaledTime; NextCheckAt = 0f; }
    }

    /// <summary>
    /// Snapshot of the part's visible meshes: mesh identity, vertex count, transform relative to
    /// the part root, and up to 12 sampled vertex positions per mesh.
    /// </summary>
    internal sealed class CamoNetDynamicFingerprint
    {
        private const int SamplesPerMesh = 12;
        private const float PositionTolerance = 0.0005f;
        private const float MatrixTolerance = 0.0005f;
        private readonly List<Entry> entries = new List<Entry>();
        internal CamoNetDynamicFingerprint(Part part)
        {
            // A null part leaves the entry list empty, so HasChanged then always returns false.
            if (part == null) return;
            foreach (var filter in part.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter == null || filter.sharedMesh == null) continue;
                // The net's own meshes carry this prefix and are skipped, so rebuilding the net
                // does not register as a part change.
                if (filter.name != null && filter.name.StartsWith("CamoNet_", StringComparison.Ordinal)) continue;
                // Skips meshes that belong to child parts parented under this part's transform.
                if (filter.GetComponentInParent<Part>() != part) continue;
                // Only enabled renderers on active objects are recorded. A mesh that becomes
                // visible later is not in the snapshot.
                var renderer = filter.GetComponent<MeshRenderer>(); if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                // Storing the matrix relative to the part root means moving the whole vessel does
                // not count as a change.
                var mesh = filter.sharedMesh; var e = new Entry { Filter = filter, Mesh = mesh, BuildMatrix = part.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix, VertexCount = mesh.vertexCount };
                if (mesh.isReadable)
                {
                    try { var vertices = mesh.vertices; int count = Mathf.Min(SamplesPerMesh, vertices.Length); e.SampleIndices = new int[count]; e.SamplePositions = new Vector3[count];
                        // Picks evenly spaced indices that include the first and last vertex. With
                        // 100 vertices, i * 99 / 11 gives 0, 9, 18, and so on up to 99. With fewer
                        // than 12 vertices, every vertex is sampled.
                        for (int i = 0; i < count; i++) { int ix = count <= 1 ? 0 : Mathf.RoundToInt(i * (vertices.Length - 1f) / (count - 1f)); e.SampleIndices[i] = ix; e.SamplePositions[i] = vertices[ix]; }
                        // The list is preallocated so GetVertices can reuse it on every check. On
                        // any failure SampleIndices is null, which turns off sampling and leaves
                        // only the matrix, mesh and count checks.
                        e.Scratch = new List<Vector3>(vertices.Length); } catch (Exception) { e.SampleIndices = null; }
                }
                entries.Add(e);
            }
        }
        /// <summary>
        /// Returns true at the first difference found: a destroyed filter or mesh, a relative
        /// transform that moved, a swapped mesh, a changed vertex count, or a sample that moved
        /// more than 0.0005 units. The distance test compares squared values. Exceptions also count
        /// as a change.
        /// </summary>
        internal bool HasChanged(Part part)
        {
            if (part == null) return false;
            for (int i = 0; i < entries.Count; i++) { var e = entries[i];
                if (e.Filter == null || e.Mesh == null) return true;
                if (!MatrixApproximately(part.transform.worldToLocalMatrix * e.Filter.transform.localToWorldMatrix, e.BuildMatrix)) return true;
                var current = e.Filter.sharedMesh; if (current != e.Mesh || current == null || current.vertexCount != e.VertexCount) return true;
                if (e.SampleIndices != null && current.isReadable) { try { e.Scratch.Clear(); current.GetVertices(e.Scratch); if (e.Scratch.Count != e.VertexCount) return true;
                        for (int s = 0; s < e.SampleIndices.Length; s++) if ((e.Scratch[e.SampleIndices[s]] - e.SamplePositions[s]).sqrMagnitude > PositionTolerance * PositionTolerance) return true; } catch (Exception) { return true; } }
            }
            return false;
        }
        /// <summary>
        /// Each of the 16 elements must differ by strictly less than 0.0005.
        /// </summary>
        private static bool MatrixApproximately(Matrix4x4 a, Matrix4x4 b)
        {
            return Mathf.Abs(a.m00-b.m00) < MatrixTolerance && Mathf.Abs(a.m01-b.m01) < MatrixTolerance && Mathf.Abs(a.m02-b.m02) < MatrixTolerance && Mathf.Abs(a.m03-b.m03) < MatrixTolerance
                && Mathf.Abs(a.m10-b.m10) < MatrixTolerance && Mathf.Abs(a.m11-b.m11) < MatrixTolerance && Mathf.Abs(a.m12-b.m12) < MatrixTolerance && Mathf.Abs(a.m13-b.m13) < MatrixTolerance
                && Mathf.Abs(a.m20-b.m20) < MatrixTolerance && Mathf.Abs(a.m21-b.m21) < MatrixTolerance && Mathf.Abs(a.m22-b.m22) < MatrixTolerance && Mathf.Abs(a.m23-b.m23) < MatrixTolerance
                && Mathf.Abs(a.m30-b.m30) < MatrixTolerance && Mathf.Abs(a.m31-b.m31) < MatrixTolerance && Mathf.Abs(a.m32-b.m32) < MatrixTolerance && Mathf.Abs(a.m33-b.m33) < MatrixTolerance;
        }
        private sealed class Entry { internal MeshFilter Filter; internal Mesh Mesh; internal Matrix4x4 BuildMatrix; internal int VertexCount; internal int[] SampleIndices; internal Vector3[] SamplePositions; internal List<Vector3> Scratch; }
    }

    internal static class CamoNetDynamicScheduler
    {
        /// <summary>
        /// Distances are in world units. Beyond 900 the net is paused; beyond 250 it is checked
        /// every 0.25 s; nearer, every 0.05 s for incremental or 0.1 s for rebuild. Scans are at
        /// least 0.05 s apart, and each call has a 5 ms budget.
        /// </summary>
        private const float PauseDistance = 900f, MidDistance = 250f, IncrementalNearInterval = 0.05f, RebuildNearInterval = 0.1f, MidInterval = 0.25f, ScanInterval = 0.05f, BudgetSeconds = 0.005f;
        private const int SimplifiedNetCount = 10;
        private static readonly List<CamoNetPartModule> ModuleBuffer = new List<CamoNetPartModule>(64);
        private static float nextScanAt;
        internal static void Tick()
        {
            if (!HighLogic.LoadedSceneIsFlight) return;
            // nextScanAt is static, so this throttle applies across all vessels in the scene.
            float now = Time.unscaledTime; if (now < nextScanAt) return; nextScanAt = now + ScanInterval;
            var parts = CamoNetCoverage.GetSceneParts(); if (parts.Count == 0) return;
            var modules = ModuleBuffer; modules.Clear();
            // Controllers are created lazily. None-mode nets keep their controller but are never
            // ticked, and nets with a parented renderer visual are skipped.
            for (int i = 0; i < parts.Count; i++) { var module = CamoNetCoverage.GetModule(parts[i]); if (module == null || !module.netEnabled || module.visual == null || module.parentedRendererVisual) continue; if (module.dynamicController == null) module.dynamicController = new CamoNetDynamicController(module); if (module.dynamicController.Mode != CamoNetDynamicMode.None) modules.Add(module); }
            if (modules.Count == 0) return;
            // With no camera found, distance stays 0, so every net is treated as near.
            var camera = Camera.main; if (camera == null && FlightCamera.fetch != null) camera = FlightCamera.fetch.mainCamera;
            // Simplified mode applies when a frame takes more than 40 ms or more than 10 dynamic
            // nets are active.
            bool simplified = Time.unscaledDeltaTime > 0.04f || modules.Count > SimplifiedNetCount;
            float start = Time.realtimeSinceStartup; int processed = 0;
            for (int i = 0; i < modules.Count; i++) { var module = modules[i]; var controller = module.dynamicController; if (controller == null || module.visual == null) continue;
                float distance = camera != null && module.part != null ? (module.part.transform.position - camera.transform.position).magnitude : 0f;
                // Paused nets are held for 1 s even if the camera comes closer sooner.
                if (distance > PauseDistance) { controller.NextCheckAt = now + 1f; continue; }
                if (now < controller.NextCheckAt) continue;
                float interval = distance > MidDistance ? MidInterval : (controller.Mode == CamoNetDynamicMode.Incremental ? IncrementalNearInterval : RebuildNearInterval);
                // Example: a near rebuild net in simplified mode waits 0.1 × 1.25 = 0.125 s.
                if (simplified) interval *= 1.25f; controller.NextCheckAt = now + interval;
                controller.Tick(now, simplified); processed++;
                // The budget is checked after each tick, so at least one net is processed. Nets
                // after the break keep their old NextCheckAt and stay due on the next scan.
                if ((Time.realtimeSinceStartup - start) > BudgetSeconds) break;
            }
            if (processed > 0 && Time.unscaledDeltaTime > 0.04f) CamoNetLog.Info("dynamic scheduler: processed=" + processed + "/" + modules.Count + ", simplified=true.");
        }
    }
}
