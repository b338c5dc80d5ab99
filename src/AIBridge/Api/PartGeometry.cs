/*
 * Builds and caches shape data for a part from its prefab, all in the part's own frame. The
 * ray-test geometry is a triangle soup with an enclosing box, and the outline is a point cloud.
 * For collects visible readable meshes once per part name, and Raycast then tests a ray against
 * those triangles, or against the box treated as an upright cylinder when no triangles were
 * readable. Outline separately gathers mesh vertices and collider shapes into a point cloud,
 * cached per part, shroud choice and matched variant. While doing so it briefly samples deploy
 * animations at their start on the shared prefab and then restores every transform it snapshotted.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AIBridge.Api
{
    /// <summary>
    /// A part's rendered geometry in its own reference frame, cached per part, used for ray tests
    /// against the part and for its outline.
    /// </summary>
    public sealed class PartGeometry
    {
        /// <summary>
        /// Keyed by part name, so every call for the same name gets the same instance; no shown
        /// code removes entries.
        /// </summary>
        static readonly Dictionary<string, PartGeometry> cache = new Dictionary<string, PartGeometry>();
        /// <summary>
        /// Keyed by part name plus "|shrouds" when shrouds are kept, plus "|" and the matched
        /// variant name, so a part "tank" with shrouds and variant "Orange" is stored under
        /// "tank|shrouds|Orange".
        /// </summary>
        static readonly Dictionary<string, Vector3[]> outlines = new Dictionary<string, Vector3[]>();

        /// <summary>
        /// Start empty so that HasMesh and Raycast work on a geometry built from no readable
        /// meshes; tris holds index triples into verts.
        /// </summary>
        Vector3[] verts = new Vector3[0];
        int[] tris = new int[0];
        public Bounds Bounds;   // encloses every corner of the visible meshes' own bounds, in the part's frame

        /// <summary>
        /// A geometry made here has no triangles and a zero-size Bounds at the origin, so Raycast
        /// on it falls through to the cylinder test on that zero box.
        /// </summary>
        public PartGeometry() { }

        /// <summary>The part's rendered volume, in its own reference frame, built once from its prefab.</summary>
        public static PartGeometry For(AvailablePart ap)
        {
            // The first call builds from the prefab; later calls return the cached result even if
            // the prefab has changed since.
            PartGeometry g;
            if (cache.TryGetValue(ap.name, out g)) return g;
            g = Build(ap.partPrefab);
            cache[ap.name] = g;
            return g;
        }

        static PartGeometry Build(Part prefab)
        {
            var g = new PartGeometry();
            var points = new List<Vector3>();
            var indices = new List<int>();
            Transform root = prefab.transform;
            // the objects a jettison module drops are left out of the geometry
            var jettisoned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // jettisonName may list several comma-separated names; each is trimmed and matched
            // case-insensitively against any transform name on the path up to the root.
            foreach (PartModule pm in prefab.Modules)
            {
                var j = pm as ModuleJettison;
                if (j != null && !string.IsNullOrEmpty(j.jettisonName))
                    foreach (string nm in j.jettisonName.Split(','))
                        jettisoned.Add(nm.Trim());
            }
            // Bounds is seeded from the first corner rather than left at its default, which would
            // otherwise drag the origin into the box.
            bool any = false;
            foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = mf.sharedMesh;
                if (mesh == null || !ShownInPrefab(mf.transform, root, jettisoned)) continue;
                var rend = mf.GetComponent<Renderer>();
                if (rend != null && !rend.enabled) continue;   // invisible anchors and bounds boxes
                Bounds b = mesh.bounds;
                // Bit 0 of i picks the x sign, bit 1 the y sign and bit 2 the z sign, so i = 5
                // (binary 101) gives the corner with signs (+1, -1, +1).
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // Mesh-local to world through the mesh's own transform, then world to the part
                    // root's frame, so meshes under moved, rotated or scaled children line up in
                    // one frame.
                    Vector3 local = root.InverseTransformPoint(mf.transform.TransformPoint(corner));
                    if (!any) { g.Bounds = new Bounds(local, Vector3.zero); any = true; }
                    else g.Bounds.Encapsulate(local);
                }
                // Unreadable meshes still widen Bounds but add no triangles; a part whose meshes
                // are all unreadable has HasMesh false and gets the cylinder fallback in Raycast.
                if (!mesh.isReadable) continue;               // no CPU-side copy: only its bounds count
                // Shifts this mesh's indices past the vertices already gathered: after a first
                // mesh of 24 vertices, this mesh's index 0 becomes 24.
                int offset = points.Count;
                foreach (Vector3 v in mesh.vertices)
                    points.Add(root.InverseTransformPoint(mf.transform.TransformPoint(v)));
                foreach (int i in mesh.triangles)
                    indices.Add(offset + i);
            }
            // no visible mesh at all: a stock-sized box
            if (!any)
                g.Bounds = new Bounds(Vector3.zero, new Vector3(1.25f, 1.25f, 1.25f));
            g.verts = points.ToArray();
            g.tris = indices.ToArray();
            return g;
        }

        /// <summary>
        /// Checks t and each parent up to but not including root; one inactive or excluded
        /// transform on that path hides the mesh. The root itself is never checked.
        /// </summary>
        static bool ShownInPrefab(Transform t, Transform root, HashSet<string> excludedNames)
        {
            for (; t != null && t != root; t = t.parent)
            {
                if (!t.gameObject.activeSelf || excludedNames.Contains(t.name))
                    return false;
            }
            return true;
        }

        /// <summary>The spot a ray comes to on the part itself, or false when it finds nothing: the nearest triangle it runs through, or the side of its box when the part has no readable triangles at all.</summary>
        public bool Raycast(Vector3 origin, Vector3 dir, out Vector3 point, out Vector3 normal)
        {
            // Both outs are set up front so every false return leaves them at zero.
            point = normal = Vector3.zero;
            // With dir of unit length, t below is a distance in the part's units, which the 1e-4
            // floor and the best comparison rely on.
            dir.Normalize();
            float best = float.MaxValue;
            // Möller–Trumbore test per triangle: u and v are the barycentric coordinates of the
            // crossing and t its distance along dir.
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = verts[tris[i]], b = verts[tris[i + 1]], c = verts[tris[i + 2]];
                Vector3 e1 = b - a, e2 = c - a;
                Vector3 h = Vector3.Cross(dir, e2);
                float det = Vector3.Dot(e1, h);
                // A determinant near zero means dir lies in the triangle's plane, so there is no
                // single crossing point.
                if (det > -1e-7f && det < 1e-7f) continue;          // running parallel through the face
                float inv = 1 / det;
                Vector3 s = origin - a;
                float u = Vector3.Dot(s, h) * inv;
                if (u < 0 || u > 1) continue;
                Vector3 q = Vector3.Cross(s, e1);
                float v = Vector3.Dot(dir, q) * inv;
                if (v < 0 || u + v > 1) continue;
                float t = Vector3.Dot(e2, q) * inv;
                // Skips crossings behind or at the origin, such as a ray starting on the surface,
                // and any farther than the nearest hit found so far.
                if (t <= 1e-4f || t >= best) continue;
                best = t;
                // The normal follows the triangle's winding; its side is settled after the loop.
                Vector3 n = Vector3.Cross(e1, e2);
                normal = n.normalized;
            }
            if (best < float.MaxValue) {
                point = origin + dir * best;
                if (Vector3.Dot(normal, dir) > 0) normal = -normal;   // the face the ray came down on, not one it ran away through
                return true;
            }
            // With readable triangles present, a miss is final and the box is not consulted.
            if (HasMesh) return false;
            // no triangles: treat the box as an upright cylinder and land on its side at the ray's height
            if (origin.y < Bounds.min.y || origin.y > Bounds.max.y) return false;
            float r = Mathf.Max(Bounds.extents.x, Bounds.extents.z);
            Vector3 flat = new Vector3(dir.x, 0, dir.z);
            // A straight up or down ray has no horizontal direction to meet the side with.
            if (flat.sqrMagnitude < 1e-6f) return false;
            // The point sits on the side facing the ray's approach, at the origin's height; it
            // depends only on dir's horizontal direction, not on where the origin lies sideways.
            normal = -flat.normalized;
            point = new Vector3(Bounds.center.x, origin.y, Bounds.center.z) + normal * r;
            return true;
        }

        public bool HasMesh => tris.Length >= 3;

        /// <summary>The readable mesh vertices, in the part's frame.</summary>
        public Vector3[] Vertices => verts;

        /// <summary>
        /// Like ShownInPrefab, except that a name in the variant's switched table overrides the
        /// transform's own activeSelf; exclusion is tested first, so an excluded object stays
        /// hidden even if the variant turns it on.
        /// </summary>
        static bool Shown(Transform t, ref OutlineContext c)
        {
            for (; t != null && t != c.root; t = t.parent)
            {
                if (c.excluded.Contains(t.name))
                    return false;
                bool on = t.gameObject.activeSelf;
                bool s;
                if (c.switched != null && c.switched.TryGetValue(t.name, out s)) on = s;
                if (!on) return false;
            }
            return true;
        }

        /// <summary>
        /// Maps a point from t's local frame into the part root's frame.
        /// </summary>
        static void Add(Transform t, Vector3 local, ref OutlineContext c)
        {
            c.points.Add(c.root.InverseTransformPoint(t.TransformPoint(local)));
        }

        /// <summary>
        /// Uses the same bit-to-sign corner order as Build.
        /// </summary>
        static void Box(Transform t, Bounds b, ref OutlineContext c)
        {
            for (int i = 0; i < 8; i++)
                Add(t, b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)), ref c);
        }

        /// <summary>
        /// Adds 26 points, the directions to a cube's faces, edges and corners scaled to the
        /// radius, so every point lies on the sphere; the all-zero direction is skipped.
        /// </summary>
        static void Sphere(Transform t, Vector3 centre, float radius, ref OutlineContext c)
        {
            // every way round it, or at least its corners
            for (int i = -1; i <= 1; i++)
                for (int j = -1; j <= 1; j++)
                    for (int k = -1; k <= 1; k++)
                        if (i != 0 || j != 0 || k != 0)
                            Add(t, centre + new Vector3(i, j, k).normalized * radius, ref c);
        }

        /// <summary>
        /// Snapshot of one transform's local pose, taken so that sampling an animation on the
        /// prefab can be undone.
        /// </summary>
        struct Pose { public Transform T; public Vector3 Position; public Quaternion Rotation; public Vector3 Scale; }

        // the state carried down while an outline is collected
        struct OutlineContext { public Transform root; public List<Vector3> points; public HashSet<string> excluded; public Dictionary<string, bool> switched; public Part prefab; }

        /// <summary>
        /// Resolves the variant first, then checks the cache, then gathers points with deploy
        /// animations sampled at their start, and only then restores the prefab.
        /// </summary>
        public static Vector3[] Outline(AvailablePart ap, bool shrouds, string variant = null)
        {
            var c = new OutlineContext
            {
                prefab = ap.partPrefab,
                switched = null,
            };
            string pick = null;
            // The variant module is looked up only when a variant name was given.
            var vp = string.IsNullOrEmpty(variant) ? null : c.prefab.FindModuleImplementing<ModulePartVariants>();
            if (vp != null && vp.variantList != null)
            {
                // Spaces, underscores and hyphens are dropped and case is ignored, so "Dark Blue",
                // "dark_blue" and "DARK-BLUE" all match each other.
                string want = variant.Replace(" ", "").Replace("_", "").Replace("-", "");
                foreach (PartVariant v in vp.variantList)
                {
                    bool hit = false;
                    foreach (string name in new[] { v.Name, v.themeName, v.DisplayName })
                        if (!string.IsNullOrEmpty(name) && name.Replace(" ", "").Replace("_", "").Replace("-", "")
                            .Equals(want, StringComparison.OrdinalIgnoreCase)) hit = true;
                    // A name match whose variant switches no game objects is passed over and the
                    // search continues; the first match that has switches wins.
                    if (hit && v.InfoGameObjects != null && v.InfoGameObjects.Count > 0)
                    {
                        c.switched = new Dictionary<string, bool>();
                        foreach (PartGameObjectInfo i in v.InfoGameObjects) c.switched[i.Name] = i.Status;
                        pick = v.Name;
                        break;
                    }
                }
            }
            // An unmatched variant yields the same key as asking for no variant.
            string key = ap.name + (shrouds ? "|shrouds" : "") + (pick != null ? "|" + pick : "");
            Vector3[] hull;
            if (outlines.TryGetValue(key, out hull)) return hull;
            c.root = c.prefab.transform;
            c.excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // When shrouds are wanted, jettison objects stay in the outline.
            if (!shrouds)
                foreach (PartModule pm in c.prefab.Modules)
                {
                    var j = pm as ModuleJettison;
                    if (j != null && !string.IsNullOrEmpty(j.jettisonName))
                        foreach (string nm in j.jettisonName.Split(','))
                            c.excluded.Add(nm.Trim());
                }
            c.points = new List<Vector3>();
            var poses = new List<Pose>();
            try
            {
                foreach (PartModule pm in c.prefab.Modules)
                {
                    var dep = pm as ModuleDeployablePart;
                    if (dep == null || string.IsNullOrEmpty(dep.animationName)) continue;
                    var anims = c.prefab.FindModelAnimators(dep.animationName);
                    if (anims == null) continue;
                    foreach (var an in anims)
                    {
                        var st = an != null ? an[dep.animationName] : null;
                        if (st == null) continue;
                        // Every transform under the prefab is snapshotted once, lazily, just
                        // before the first animation is sampled.
                        if (poses.Count == 0)
                            foreach (Transform t in c.prefab.GetComponentsInChildren<Transform>(true))
                                poses.Add(new Pose { T = t, Position = t.localPosition, Rotation = t.localRotation, Scale = t.localScale });
                        // The animation state's own enabled, weight and time are restored in the
                        // finally block; transform poses are restored separately after
                        // BuildOutline.
                        bool was = st.enabled; float w = st.weight; float time = st.normalizedTime;
                        try { st.enabled = true; st.weight = 1; st.normalizedTime = 0; an.Sample(); }
                        catch (Exception e) { BridgeHost.LogWarn("could not fold " + ap.name + " for its outline: " + e.Message); }
                        finally { st.enabled = was; st.weight = w; st.normalizedTime = time; }
                    }
                }
                BuildOutline(ref c);
            }
            finally
            {
                // Runs even if BuildOutline throws, so the shared prefab is not left in its
                // sampled pose for other callers.
                foreach (Pose p in poses)
                    if (p.T != null)
                    {
                        p.T.localPosition = p.Position;
                        p.T.localRotation = p.Rotation;
                        p.T.localScale = p.Scale;
                    }
            }
            // With nothing collected, the box corners of For's Bounds are used, which may build
            // and cache that geometry as well.
            if (c.points.Count == 0)
                Box(c.root, For(ap).Bounds, ref c);
            hull = c.points.ToArray();
            // Later calls with this key return this same array instance.
            outlines[key] = hull;
            return hull;
        }

        /// <summary>
        /// Meshes come first, then colliders; points are neither merged nor deduplicated, and an
        /// unreadable mesh contributes the eight corners of its bounds.
        /// </summary>
        static void BuildOutline(ref OutlineContext c)
        {
            foreach (MeshFilter mf in c.prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = mf.sharedMesh;
                if (mesh == null || !Shown(mf.transform, ref c)) continue;
                Renderer rend = mf.GetComponent<Renderer>();
                if (rend != null && !rend.enabled) continue;
                if (!mesh.isReadable) { Box(mf.transform, mesh.bounds, ref c); continue; }
                foreach (Vector3 v in mesh.vertices) Add(mf.transform, v, ref c);
            }
            foreach (Collider col in c.prefab.GetComponentsInChildren<Collider>(true))
            {
                // Triggers, disabled colliders, layer 21 and hidden objects add nothing.
                if (col == null || col.isTrigger || !col.enabled
                    || col.gameObject.layer == 21
                    || !Shown(col.transform, ref c)) continue;
                var box = col as BoxCollider;
                if (box != null) { Box(col.transform, new Bounds(box.center, box.size), ref c); continue; }
                var sph = col as SphereCollider;
                if (sph != null) { Sphere(col.transform, sph.center, sph.radius, ref c); continue; }
                var cap = col as CapsuleCollider;
                if (cap != null)
                {
                    // Capsule direction 0 is x, 2 is z and anything else y; the capsule is covered
                    // by spheres at its two end centres.
                    Vector3 along = cap.direction == 0 ? Vector3.right : cap.direction == 2 ? Vector3.forward : Vector3.up;
                    // Height 4 with radius 1 puts the spheres 1 unit either side of the centre; a
                    // height under twice the radius puts both at the centre.
                    float ends = Mathf.Max(0, cap.height / 2 - cap.radius);
                    Sphere(col.transform, cap.center + along * ends, cap.radius, ref c);
                    Sphere(col.transform, cap.center - along * ends, cap.radius, ref c);
                    continue;
                }
                var mesh = col as MeshCollider;
                if (mesh != null && mesh.sharedMesh != null)
                {
                    // A readable collider mesh adds its vertices; an unreadable one adds its
                    // bounds' corners.
                    if (mesh.sharedMesh.isReadable) foreach (Vector3 v in mesh.sharedMesh.vertices) Add(col.transform, v, ref c);
                    else Box(col.transform, mesh.sharedMesh.bounds, ref c);
                }
            }
        }

    }
}
