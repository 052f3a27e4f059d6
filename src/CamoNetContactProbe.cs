/*
 * Collects the world-space triangles of other scene parts whose renderer bounds overlap a part's
 * padded net bounds, then answers whether points or triangles, given in that part's local space,
 * come within a tolerance of that geometry. Build gathers and rebases the neighbour meshes, and
 * the constructor buckets each triangle into a uniform grid. PointNear and TriangleNear move their
 * inputs to world space, call Query for candidate triangles and run exact distance and crossing
 * tests on them. Query overwrites the shared querySet and queryList fields, so each call replaces
 * the previous candidates.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CamoNet
{
    internal sealed class CamoNetContactProbe
    {
        /// <summary>
        /// Grid cell edge in world units; a coordinate of 0.6 lands in cell floor(0.6 / 0.25) = 2.
        /// </summary>
        private const float CellSize = 0.25f;
        /// <summary>
        /// A triangle whose padded box spans more cells than this, such as 6 by 6 by 4 = 144, skips
        /// the grid and goes to largeTriangles.
        /// </summary>
        private const int MaxCellsPerTriangle = 128;
        private readonly Transform space;
        private readonly Vector3[] worldVertices;
        private readonly int[] worldTriangles;
        /// <summary>
        /// Maps a cell coordinate to triangle numbers, where triangle n uses index entries 3n to
        /// 3n+2.
        /// </summary>
        private readonly Dictionary<Vector3Int, List<int>> grid = new Dictionary<Vector3Int, List<int>>();
        private readonly List<int> largeTriangles = new List<int>();
        /// <summary>
        /// Removes duplicate candidates, since one triangle can be registered in many cells;
        /// queryList keeps the order they were first found.
        /// </summary>
        private readonly HashSet<int> querySet = new HashSet<int>();
        private readonly List<int> queryList = new List<int>();

        /// <summary>
        /// Requires at least one full triangle of indices; the fallback probes from Build hold null
        /// arrays and fail this check.
        /// </summary>
        internal bool HasGeometry { get { return worldTriangles != null && worldTriangles.Length >= 3; } }
        private CamoNetContactProbe(Transform space, Vector3[] vertices, int[] triangles)
        { this.space = space; worldVertices = vertices; worldTriangles = triangles; BuildGrid(); }

        /// <summary>
        /// The search box is the net's local bounds turned into a world box, with its size grown by
        /// 0.12.
        /// </summary>
        internal static CamoNetContactProbe Build(Part part, Bounds localNetBounds)
        {
            // A probe built from a null part has no transform and no geometry, so every query on
            // it returns false.
            if (part == null) return new CamoNetContactProbe(null, null, null);
            Bounds search = TransformBounds(localNetBounds, part.transform); search.Expand(0.12f);
            List<Vector3> vertices = new List<Vector3>(8192); List<int> triangles = new List<int>(16384);
            List<Part> parts = CamoNetCoverage.GetSceneParts();
            for (int p = 0; p < parts.Count; p++)
            {
                Part other = parts[p]; if (other == null || other == part) continue;
                Bounds wb; if (!TryGetPartWorldBounds(other, out wb) || !wb.Intersects(search)) continue;
                CamoNetPartMesh mesh = CamoNetPartMesh.Capture(other, null); if (mesh == null) continue;
                // Rebases each mesh's indices: if 500 vertices were already collected, this mesh's
                // index 0 becomes 500.
                int offset = vertices.Count; vertices.AddRange(mesh.Vertices);
                for (int i = 0; i < mesh.Triangles.Length; i++) triangles.Add(offset + mesh.Triangles[i]);
            }
            // Keeps the transform but no geometry when no neighbouring triangles were found.
            if (triangles.Count < 3) return new CamoNetContactProbe(part.transform, null, null);
            CamoNetLog.Info("contact probe: neighbour vertices=" + vertices.Count + ", triangles=" + (triangles.Count / 3) + ".");
            return new CamoNetContactProbe(part.transform, vertices.ToArray(), triangles.ToArray());
        }

        /// <summary>
        /// Returns true if an edge of the given triangle crosses a candidate triangle, or if any
        /// vertex of either triangle lies within tolerance of the other triangle.
        /// </summary>
        internal bool TriangleNear(Vector3 localA, Vector3 localB, Vector3 localC, float tolerance)
        {
            if (!HasGeometry || space == null) return false;
            Vector3 a = space.TransformPoint(localA), b = space.TransformPoint(localB), c = space.TransformPoint(localC);
            float tolSq = tolerance * tolerance;
            // Growing the size by twice the tolerance pads each side by one tolerance.
            Bounds q = new Bounds(a, Vector3.zero); q.Encapsulate(b); q.Encapsulate(c); q.Expand(tolerance * 2f); Query(q);
            for (int i = 0; i < queryList.Count; i++)
            {
                int ti = queryList[i]; Vector3 o0 = worldVertices[worldTriangles[ti * 3]], o1 = worldVertices[worldTriangles[ti * 3 + 1]], o2 = worldVertices[worldTriangles[ti * 3 + 2]];
                if (SegmentTriangleIntersect(a,b,o0,o1,o2) || SegmentTriangleIntersect(b,c,o0,o1,o2) || SegmentTriangleIntersect(c,a,o0,o1,o2)
                    || PointTriangleDistanceSquared(a,o0,o1,o2) <= tolSq || PointTriangleDistanceSquared(b,o0,o1,o2) <= tolSq || PointTriangleDistanceSquared(c,o0,o1,o2) <= tolSq
                    || PointTriangleDistanceSquared(o0,a,b,c) <= tolSq || PointTriangleDistanceSquared(o1,a,b,c) <= tolSq || PointTriangleDistanceSquared(o2,a,b,c) <= tolSq) return true;
            }
            return false;
        }

        internal bool PointNear(Vector3 localPoint, float tolerance)
        {
            if (!HasGeometry || space == null) return false;
            Vector3 p = space.TransformPoint(localPoint); float tolSq = tolerance*tolerance;
            // A cube of size 2 × tolerance reaches one tolerance from p in each axis.
            Bounds q = new Bounds(p, Vector3.one * (tolerance*2f)); Query(q);
            for (int i = 0; i < queryList.Count; i++) { int ti = queryList[i]; Vector3 a = worldVertices[worldTriangles[ti*3]], b = worldVertices[worldTriangles[ti*3+1]], c = worldVertices[worldTriangles[ti*3+2]]; if (PointTriangleDistanceSquared(p,a,b,c) <= tolSq) return true; }
            return false;
        }

        private void BuildGrid()
        {
            if (!HasGeometry) return;
            for (int tri = 0; tri < worldTriangles.Length / 3; tri++)
            {
                Vector3 a = worldVertices[worldTriangles[tri*3]], b = worldVertices[worldTriangles[tri*3+1]], c = worldVertices[worldTriangles[tri*3+2]];
                // The 0.001 padding makes a triangle lying on a cell boundary register in the
                // cells on both sides.
                Vector3 min = Vector3.Min(a, Vector3.Min(b,c)) - Vector3.one*0.001f, max = Vector3.Max(a, Vector3.Max(b,c)) + Vector3.one*0.001f;
                Vector3Int lo = Cell(min), hi = Cell(max);
                // The count is computed in long so that a very large triangle cannot overflow the
                // product.
                long count = ((long)hi.x-lo.x+1)*((long)hi.y-lo.y+1)*((long)hi.z-lo.z+1);
                if (count > MaxCellsPerTriangle) { largeTriangles.Add(tri); continue; }
                for (int x = lo.x; x <= hi.x; x++) for (int y = lo.y; y <= hi.y; y++) for (int z = lo.z; z <= hi.z; z++)
                {
                    Vector3Int key = new Vector3Int(x,y,z); List<int> list; if (!grid.TryGetValue(key, out list)) { list = new List<int>(8); grid[key] = list; } list.Add(tri);
                }
            }
        }
        private void Query(Bounds bounds)
        {
            // Both collections are cleared first, so an empty probe returns no candidates rather
            // than the last query's candidates.
            querySet.Clear(); queryList.Clear(); if (!HasGeometry) return;
            Vector3Int lo = Cell(bounds.min), hi = Cell(bounds.max);
            for (int x=lo.x;x<=hi.x;x++) for (int y=lo.y;y<=hi.y;y++) for (int z=lo.z;z<=hi.z;z++)
            { List<int> list; if (grid.TryGetValue(new Vector3Int(x,y,z), out list)) for (int i=0;i<list.Count;i++) if (querySet.Add(list[i])) queryList.Add(list[i]); }
            // Oversized triangles are candidates for every query, whatever the bounds.
            for (int i=0;i<largeTriangles.Count;i++) if (querySet.Add(largeTriangles[i])) queryList.Add(largeTriangles[i]);
        }
        /// <summary>
        /// Floor rounds negative values down, so -0.1 maps to cell -1 rather than 0.
        /// </summary>
        private static Vector3Int Cell(Vector3 p) { return new Vector3Int(Mathf.FloorToInt(p.x/CellSize), Mathf.FloorToInt(p.y/CellSize), Mathf.FloorToInt(p.z/CellSize)); }
        private static bool TryGetPartWorldBounds(Part part, out Bounds bounds)
        {
            Renderer[] renderers = part.GetComponentsInChildren<Renderer>(true); bool any=false; bounds=new Bounds();
            // Skips disabled or inactive renderers, renderers whose nearest Part is not this part,
            // and renderers whose names start with CamoNet_.
            for (int i=0;i<renderers.Length;i++) { Renderer r=renderers[i]; if (r==null||!r.enabled||!r.gameObject.activeInHierarchy||r.GetComponentInParent<Part>()!=part) continue; if (r.name!=null&&r.name.StartsWith("CamoNet_",StringComparison.Ordinal)) continue; if(!any){bounds=r.bounds;any=true;}else bounds.Encapsulate(r.bounds); }
            return any;
        }
        private static Bounds TransformBounds(Bounds local, Transform transform)
        {
            // Transforms all eight corners, so rotation and scale still give a box that contains
            // the whole rotated box.
            Vector3 c = transform.TransformPoint(local.center), e = local.extents; Bounds world=new Bounds(c,Vector3.zero);
            for (int x=-1;x<=1;x+=2) for (int y=-1;y<=1;y+=2) for (int z=-1;z<=1;z+=2) world.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(e,new Vector3(x,y,z))));
            return world;
        }
        private static bool SegmentTriangleIntersect(Vector3 p0, Vector3 p1, Vector3 v0, Vector3 v1, Vector3 v2)
        {
            // Ray–triangle test; a near-zero determinant means the segment is parallel to the
            // triangle's plane and is treated as a miss.
            Vector3 dir=p1-p0, e1=v1-v0, e2=v2-v0, h=Vector3.Cross(dir,e2); float a=Vector3.Dot(e1,h); if(Mathf.Abs(a)<1e-8f) return false;
            // The barycentric u and v must lie inside the triangle, and t between 0 and 1 limits
            // the hit to the segment between p0 and p1.
            float f=1f/a; Vector3 s=p0-v0; float u=Vector3.Dot(s,h)*f; if(u<0f||u>1f) return false; Vector3 q=Vector3.Cross(s,e1); float v=Vector3.Dot(dir,q)*f; if(v<0f||u+v>1f) return false; float t=Vector3.Dot(e2,q)*f; return t>=0f&&t<=1f;
        }
        /// <summary>
        /// Finds the closest point by testing, in turn, the regions of vertex a, vertex b, edge ab,
        /// vertex c, edge ac, edge bc and the face interior, and returns the squared distance,
        /// which avoids a square root.
        /// </summary>
        internal static float PointTriangleDistanceSquared(Vector3 point, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab=b-a,ac=c-a,ap=point-a; float d1=Vector3.Dot(ab,ap),d2=Vector3.Dot(ac,ap); if(d1<=0f&&d2<=0f) return ap.sqrMagnitude;
            Vector3 bp=point-b; float d3=Vector3.Dot(ab,bp),d4=Vector3.Dot(ac,bp); if(d3>=0f&&d4<=d3) return bp.sqrMagnitude;
            float vc=d1*d4-d3*d2; if(vc<=0f&&d1>=0f&&d3<=0f){float v=d1/(d1-d3);return (point-(a+v*ab)).sqrMagnitude;}
            Vector3 cp=point-c; float d5=Vector3.Dot(ab,cp),d6=Vector3.Dot(ac,cp); if(d6>=0f&&d5<=d6) return cp.sqrMagnitude;
            float vb=d5*d2-d1*d6; if(vb<=0f&&d2>=0f&&d6<=0f){float w=d2/(d2-d6);return (point-(a+w*ac)).sqrMagnitude;}
            float va=d3*d6-d5*d4; if(va<=0f&&(d4-d3)>=0f&&(d5-d6)>=0f){float w=(d4-d3)/((d4-d3)+(d5-d6));return (point-(b+w*(c-b))).sqrMagnitude;}
            float den=1f/(va+vb+vc), v2=vb*den, w2=vc*den; return (point-(a+ab*v2+ac*w2)).sqrMagnitude;
        }
    }
}
