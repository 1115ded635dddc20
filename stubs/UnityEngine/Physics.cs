// Stand-in for the Unity engine: colliders, rigid bodies (data only, no simulation), layers and scene queries.
// Queries test the enabled colliders of game objects active in the hierarchy: a SphereCollider as a sphere, a Box/
// Capsule/MeshCollider as its oriented box (capsule: its bounding box, mesh: the mesh bounds) in its transform's space;
// as in the engine, a ray that starts inside a collider does not hit it.
// Physics.StubRaycasters: extra ray casters the game stand-in adds (e.g. for its terrain): Func<Ray, float maxDistance,
// RaycastHit?>. Their hit passes the layer mask by its collider's layer, or by the "terrain" layer when it has no collider.
// The fixed layer table: 0 Default, 1 TransparentFX, 2 Ignore Raycast, 4 Water, 5 UI, 8 character, 9 piece, 10 terrain,
// 11 item.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        static readonly string[] Names = new string[32];
        static LayerMask()
        {
            string[] table = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "character", "piece", "terrain", "item" };
            Array.Copy(table, Names, table.Length);
        }
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] ?? "" : "";
        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (var n in names) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public struct RaycastHit
    {
        Transform _transform;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        /// <summary>
        /// Without a set transform this gives the collider's own transform even when a Rigidbody is
        /// attached; Unity gives the Rigidbody's transform then, and its RaycastHit.transform has
        /// no setter.
        /// </summary>
        public Transform transform { get => _transform != null ? _transform : collider != null ? collider.transform : null; set => _transform = value; }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal virtual bool LocalBox(out Vector3 center, out Vector3 size) { center = Vector3.zero; size = Vector3.zero; return false; }
        public Bounds bounds
        {
            get
            {
                var t = transform;
                if (!LocalBox(out var c, out var s)) return new Bounds(t.position, Vector3.zero);
                var b = new Bounds(t.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(c + Vector3.Scale(s * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
        internal virtual bool Hit(Ray ray, float maxDistance, float inflate, out RaycastHit hit)
        {
            hit = default;
            if (!LocalBox(out var c, out var s)) return false;
            var t = transform;
            var scale = t.lossyScale;
            var inflated = s + 2f * inflate * new Vector3(1f / Math.Max(Math.Abs(scale.x), 1e-6f), 1f / Math.Max(Math.Abs(scale.y), 1e-6f), 1f / Math.Max(Math.Abs(scale.z), 1e-6f));
            var origin = t.InverseTransformPoint(ray.origin);
            var dir = t.InverseTransformVector(ray.direction);
            float tmin = 0f, tmax = maxDistance; int axis = -1; float sign = 0;
            for (int i = 0; i < 3; i++)
            {
                float o = origin[i] - c[i], d = dir[i], h = inflated[i] * 0.5f;
                if (Math.Abs(d) < 1e-9f) { if (o < -h || o > h) return false; continue; }
                float t1 = (-h - o) / d, t2 = (h - o) / d, sg = -1;
                if (t1 > t2) { (t1, t2) = (t2, t1); sg = 1; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = sg; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (axis < 0) return false;
            var n = Vector3.zero; n[axis] = sign;
            hit = new RaycastHit { point = ray.GetPoint(tmin), distance = tmin, normal = t.TransformDirection(n).normalized, collider = this };
            return true;
        }
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Hit(ray, maxDistance, 0f, out hitInfo);
    }


    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override bool LocalBox(out Vector3 c, out Vector3 s) { c = center; s = size; return true; }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center; public float radius = 0.5f;
        float WorldRadius { get { var s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }
        internal override bool LocalBox(out Vector3 c, out Vector3 s) { c = center; s = Vector3.one * (2 * radius); return true; }
        internal override bool Hit(Ray ray, float maxDistance, float inflate, out RaycastHit hit)
        {
            hit = default;
            var c = transform.TransformPoint(center); float r = WorldRadius + inflate;
            var m = ray.origin - c; float b = Vector3.Dot(m, ray.direction), q = m.sqrMagnitude - r * r;
            if (q <= 0 || b > 0) return false;
            float disc = b * b - q; if (disc < 0) return false;
            float d = -b - (float)Math.Sqrt(disc);
            if (d > maxDistance) return false;
            var p = ray.GetPoint(d);
            hit = new RaycastHit { point = p, distance = d, normal = (p - c).normalized, collider = this };
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center; public float radius = 0.5f, height = 2f; public int direction = 1;
        internal override bool LocalBox(out Vector3 c, out Vector3 s)
        {
            c = center; s = Vector3.one * (2 * radius); s[direction] = Math.Max(height, 2 * radius); return true;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh; public bool convex;
        internal override bool LocalBox(out Vector3 c, out Vector3 s)
        {
            c = sharedMesh != null ? sharedMesh.bounds.center : Vector3.zero; s = sharedMesh != null ? sharedMesh.bounds.size : Vector3.zero;
            return sharedMesh != null;
        }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic, useGravity = true;
        public float mass = 1f;
        public Vector3 velocity;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        public static readonly List<Func<Ray, float, RaycastHit?>> StubRaycasters = new List<Func<Ray, float, RaycastHit?>>();
        public static bool queriesHitTriggers = true;
        /// <summary>
        /// Does nothing here; in Unity it pushes pending Transform changes into the physics scene,
        /// while these queries read the transforms at the moment they run.
        /// </summary>
        public static void SyncTransforms() { }

        static bool Passes(Collider c, int mask, QueryTriggerInteraction q) =>
            c != null && c.enabled && c.gameObject.activeInHierarchy && ((1 << c.gameObject.layer) & mask) != 0 &&
            (!c.isTrigger || (q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers)));
        internal static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q) =>
            Object.Live.OfType<Collider>().Where(c => !c._destroyed && Passes(c, mask, q)).ToArray();

        static List<RaycastHit> Cast(Ray ray, float radius, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Colliders(mask, q)) if (c.Hit(ray, maxDistance, radius, out var h)) hits.Add(h);
            foreach (var caster in StubRaycasters.ToArray())
            {
                var h = caster(ray, maxDistance);
                if (h == null || h.Value.distance > maxDistance) continue;
                var hc = h.Value.collider;
                if (hc != null ? Passes(hc, mask, q) : (mask & LayerMask.GetMask("terrain")) != 0) hits.Add(h.Value);
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(ray, 0f, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(ray, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        /// <summary>
        /// The sphere is swept as the ray against colliders grown by radius, so hit.point here is
        /// the sphere's centre at contact, not the surface contact point Unity reports.
        /// </summary>
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(ray, radius, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SphereCast(new Ray(origin, direction), radius, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        static bool Overlaps(Collider c, Vector3 p, float r)
        {
            if (c is SphereCollider s) { var sc = s.transform.TransformPoint(s.center); var ls = s.transform.lossyScale; float sr = s.radius * Math.Max(Math.Abs(ls.x), Math.Max(Math.Abs(ls.y), Math.Abs(ls.z))); return (sc - p).sqrMagnitude <= (sr + r) * (sr + r); }
            return c.bounds.SqrDistance(p) <= r * r;
        }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Colliders(layerMask, queryTriggerInteraction).Where(c => Overlaps(c, position, radius)).ToArray();
    }
}
