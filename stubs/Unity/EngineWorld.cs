// Stand-in for Unity's physics and application surface (UnityEngine): colliders, rigidbodies,
// joints, layers, overlap and ray queries by plain geometry, Application and Screen.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Here and in BoxCollider the hit normal is the reversed ray direction, not the surface normal
    /// that Unity reports at the hit point.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        // Unity's built-in layers and the game's own, by number; unnamed slots stay empty.
        static readonly string[] s_names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
            "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker",
            "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "smoke", "", "",
        };
        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] : "";
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        // The nearest point on (or in) this collider, in world space.
        public virtual Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
        // Entry distance of a ray, or -1.
        internal virtual float Hit(Ray ray, out Vector3 normal)
        {
            normal = -ray.direction;
            return bounds.IntersectRay(ray, out float d) ? d : -1f;
        }
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            float d = Hit(ray, out var n); hitInfo = default;
            if (d < 0 || d > maxDistance) return false;
            hitInfo = new RaycastHit { point = ray.GetPoint(d), normal = n, distance = d, collider = this }; return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public override Bounds bounds => Renderer.Box(new Bounds(center, size), transform);
        public override Vector3 ClosestPoint(Vector3 position)
        {
            var local = transform.InverseTransformPoint(position); var e = size * 0.5f;
            local = Vector3.Max(center - e, Vector3.Min(center + e, local));
            return transform.TransformPoint(local);
        }
        internal override float Hit(Ray ray, out Vector3 normal)
        {
            var o = transform.InverseTransformPoint(ray.origin); var dir = transform.InverseTransformDirection(ray.direction);
            var s = transform.lossyScale; dir = new Vector3(dir.x / s.x, dir.y / s.y, dir.z / s.z);
            normal = -ray.direction;
            if (!new Bounds(center, size).IntersectRay(new Ray(o, dir), out float d)) return -1f;
            return Vector3.Distance(ray.origin, transform.TransformPoint(o + dir.normalized * d));
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        float WorldRadius { get { var s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * WorldRadius * 2f);
        public override Vector3 ClosestPoint(Vector3 position)
        {
            var c = transform.TransformPoint(center); var d = position - c;
            return d.magnitude <= WorldRadius ? position : c + d.normalized * WorldRadius;
        }
        internal override float Hit(Ray ray, out Vector3 normal)
        {
            var c = transform.TransformPoint(center); float r = WorldRadius; var oc = ray.origin - c;
            float b = Vector3.Dot(oc, ray.direction), q = oc.sqrMagnitude - r * r, disc = b * b - q;
            normal = -ray.direction;
            if (disc < 0) return -1f;
            float t = -b - (float)Math.Sqrt(disc); if (t < 0) t = q <= 0 ? 0 : -1f;
            if (t >= 0) normal = (ray.GetPoint(t) - c).normalized;
            return t;
        }
    }

    /// <summary>
    /// This class has no ray test of its own, so rays hit its bounds box through the base Collider,
    /// while Unity tests the rounded capsule shape.
    /// </summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        public override Bounds bounds
        {
            get { var size = Vector3.one * radius * 2f; size[direction] = Math.Max(height, radius * 2f); return Renderer.Box(new Bounds(center, size), transform); }
        }
        public override Vector3 ClosestPoint(Vector3 position)
        {
            var axis = Vector3.zero; axis[direction] = Math.Max(0, height / 2f - radius);
            Vector3 a = transform.TransformPoint(center - axis), b = transform.TransformPoint(center + axis), ab = b - a;
            float t = ab.sqrMagnitude < 1e-9f ? 0 : Mathf.Clamp01(Vector3.Dot(position - a, ab) / ab.sqrMagnitude);
            var s = transform.lossyScale; float r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            var p = a + ab * t; var d = position - p;
            return d.magnitude <= r ? position : p + d.normalized * r;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        /// <summary>
        /// Rays, closest points and trigger checks use the mesh's bounds box, not its triangles as
        /// Unity's MeshCollider does.
        /// </summary>
        public override Bounds bounds => sharedMesh != null ? Renderer.Box(sharedMesh.bounds, transform) : base.bounds;
    }

    public class Cloth : Component
    {
        public bool enabled = true;
        /// Times the simulation was told its parameters changed.
        public int m_parameterChanges;
        public void SetParameterChange() => m_parameterChanges++;
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public float drag;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public class Joint : Component { }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        public static QueryTriggerInteraction queriesHitTriggers = QueryTriggerInteraction.Collide;

        // Trigger contacts, after each fixed step: a trigger whose bounds meet another collider's (one
        // of the two on a rigidbody) gets OnTriggerEnter(other) on its object's behaviours when they
        // start touching, and OnTriggerExit(other) when they part.
        static HashSet<(Collider, Collider)> s_touching = new HashSet<(Collider, Collider)>();
        /// <summary>
        /// Overlap is judged by bounds boxes, only the trigger's own object is told, and no
        /// OnTriggerStay is sent. Unity tests the real shapes, messages both objects, and sends
        /// stay messages while they touch.
        /// </summary>
        internal static void Step()
        {
            var live = Live(AllLayers, QueryTriggerInteraction.Collide).ToArray();
            var now = new HashSet<(Collider, Collider)>();
            foreach (var t in live.Where(c => c.isTrigger))
                foreach (var o in live)
                    if (o != t && (o.attachedRigidbody != null || t.attachedRigidbody != null) && o.attachedRigidbody != t.attachedRigidbody && t.bounds.Intersects(o.bounds))
                        now.Add((t, o));
            foreach (var p in now) if (!s_touching.Contains(p)) Tell(p.Item1, "OnTriggerEnter", p.Item2);
            foreach (var p in s_touching) if (!now.Contains(p) && p.Item1 != null && p.Item2 != null) Tell(p.Item1, "OnTriggerExit", p.Item2);
            s_touching = now;
        }
        static void Tell(Collider trigger, string message, Collider other)
        {
            foreach (var b in trigger.GetComponents<MonoBehaviour>()) if (b.isActiveAndEnabled) StandIn.Engine.Message(b, message, other);
        }

        static IEnumerable<Collider> Live(int layerMask, QueryTriggerInteraction q) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0
                && (!c.isTrigger || (q == QueryTriggerInteraction.UseGlobal ? queriesHitTriggers : q) == QueryTriggerInteraction.Collide));

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Live(layerMask, queryTriggerInteraction).Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Live(layerMask, queryTriggerInteraction))
                if (c.Raycast(ray, out var h, maxDistance)) hits.Add(h);
            return hits.OrderBy(h => h.distance).ToArray();
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var all = RaycastAll(ray, maxDistance, layerMask, queryTriggerInteraction); int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n); return n;
        }
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastNonAlloc(new Ray(origin, direction), results, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var all = RaycastAll(ray, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = all.FirstOrDefault(); return all.Length > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(new Ray(origin, direction), out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);
    }

    public static class Application
    {
        /// URLs asked to be opened, in order (nothing is opened here).
        public static readonly List<string> m_openedUrls = new List<string>();
        public static bool isPlaying = true, isFocused = true;
        /// <summary>
        /// These are fixed, settable values. Unity fills them from the build's player settings and
        /// the running engine.
        /// </summary>
        public static string version = "1.0.0", productName = "StandIn", unityVersion = "2022.3.0f1";
        public static void OpenURL(string url) => m_openedUrls.Add(url);
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed, writable numbers. Unity's Screen size is read-only and follows the
        /// actual window.
        /// </summary>
        public static int width = 1920, height = 1080;
    }
}
