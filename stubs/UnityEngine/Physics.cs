// Stand-in for UnityEngine's physics: colliders by their world bounds, sphere casts against them, and
// rigidbodies moved by MovePosition / MoveRotation, or by their velocity, forces and gravity. There is
// no contact solving. Also Renderer, whose bounds the host sets.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RigidbodyInterpolation { Interpolate }
    public enum ForceMode { Acceleration, VelocityChange }
    public enum QueryTriggerInteraction { Ignore }

    public class Rigidbody : Component
    {
        Vector3 impulse, accel, angularImpulse, angularAccel;
        Vector3? movePosition;
        Quaternion? moveRotation;

        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get { return linearVelocity; } set { linearVelocity = value; } }
        public Vector3 angularVelocity { get; set; }
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }

        /// <summary>Moves the body to the position in the next physics step.</summary>
        public void MovePosition(Vector3 p) { movePosition = p; }
        public void MoveRotation(Quaternion q) { moveRotation = q; }

        public void AddForce(Vector3 f, ForceMode mode) { Add(ref impulse, ref accel, f, mode); }
        public void AddTorque(Vector3 t, ForceMode mode) { Add(ref angularImpulse, ref angularAccel, t, mode); }

        void Add(ref Vector3 now, ref Vector3 perSecond, Vector3 v, ForceMode mode)
        {
            if (mode == ForceMode.VelocityChange) now += v;
            else perSecond += v;
        }

        internal override void OnWake() { Physics.bodies.Add(this); }

        internal void Simulate(float dt)
        {
            if (movePosition.HasValue) position = movePosition.Value;
            if (moveRotation.HasValue) rotation = moveRotation.Value;
            movePosition = null;
            moveRotation = null;
            if (!isKinematic)
            {
                linearVelocity += impulse + (accel + (useGravity ? Physics.gravity : Vector3.zero)) * dt;
                Vector3 w = angularVelocity + angularImpulse + angularAccel * dt;
                if (w.magnitude > maxAngularVelocity) w = w.normalized * maxAngularVelocity;
                angularVelocity = w;
                position += linearVelocity * dt;
                if (w.sqrMagnitude > 1e-12f) rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * rotation;
            }
            impulse = accel = angularImpulse = angularAccel = Vector3.zero;
        }
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
        /// <summary>World-space box around the collider.</summary>
        public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }
        internal override void OnWake() { Physics.colliders.Add(this); }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f);
                    b.Encapsulate(transform.TransformPoint(center + Vector3.Scale(corner, size)));
                }
                return b;
            }
        }
    }

    /// <summary>
    /// This stub keeps the zero-size box at the transform's position. In Unity, a terrain
    /// collider's bounds cover the whole terrain.
    /// </summary>
    public class TerrainCollider : Collider { }

    public class Renderer : Component
    {
        public Bounds bounds { get; set; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
    }

    public static class LayerMask
    {
        static readonly string[] names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "character", "character_net", "character_ghost", "character_trigger", "character_noenv", "terrain",
            "piece", "piece_nonsolid", "item", "item_floating", "movinginstance", "WaterVolume", "smoke",
            "weapon", "blocker", "pathblocker", "viewblock", "vehicle", "static_solid"
        };

        /// <summary>The layer's index, or -1 for a name the game does not have.</summary>
        public static int NameToLayer(string layerName)
        {
            return string.IsNullOrEmpty(layerName) ? -1 : System.Array.IndexOf(names, layerName);
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        static readonly HashSet<long> ignored = new HashSet<long>();

        /// <summary>
        /// Sweeps a sphere and returns every collider it touches within maxDistance, with the distance
        /// along the sweep, the contact point and the normal. A collider that the sphere overlaps at the
        /// start is returned with distance 0, a zero point and the normal against the sweep. Colliders
        /// of other peers (clients) are not in this peer's world.
        /// </summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance,
                                                 int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            colliders.RemoveAll(c => !c);
            foreach (Collider c in colliders)
            {
                GameObject go = c.gameObject;
                if (!go.activeInHierarchy || go.peer != Host.Peer || (layerMask & (1 << go.layer)) == 0) continue;
                if (c.isTrigger) continue;                                       // QueryTriggerInteraction.Ignore
                // The sweep tests this axis-aligned box, not the shape. A rotated box or a non-box
                // collider can therefore give hits, distances and normals that differ from Unity's
                // sweep, which uses the real shape.
                Bounds b = c.bounds;
                if (Gap(b, origin) < radius)
                {
                    hits.Add(new RaycastHit { collider = c, distance = 0f, point = Vector3.zero, normal = -dir });
                    continue;
                }
                // The gap to a box along a line is convex: find its smallest value, then the first touch.
                float lo = 0f, hi = maxDistance;
                for (int i = 0; i < 60; i++)
                {
                    float a = lo + (hi - lo) / 3f, bb = hi - (hi - lo) / 3f;
                    if (Gap(b, origin + dir * a) <= Gap(b, origin + dir * bb)) hi = bb; else lo = a;
                }
                float closest = (lo + hi) * 0.5f;
                if (Gap(b, origin + dir * closest) > radius) continue;
                lo = 0f;
                hi = closest;
                for (int i = 0; i < 40; i++)
                {
                    float mid = (lo + hi) * 0.5f;
                    if (Gap(b, origin + dir * mid) > radius) lo = mid; else hi = mid;
                }
                Vector3 centre = origin + dir * hi;
                Vector3 point = b.ClosestPoint(centre);
                Vector3 normal = (centre - point).normalized;
                hits.Add(new RaycastHit { collider = c, distance = hi, point = point, normal = normal.sqrMagnitude > 0f ? normal : -dir });
            }
            return hits.ToArray();
        }

        static float Gap(Bounds b, Vector3 p) { return (b.ClosestPoint(p) - p).magnitude; }

        public static void IgnoreCollision(Collider a, Collider b, bool ignore)
        {
            if (ignore) ignored.Add(Pair(a, b)); else ignored.Remove(Pair(a, b));
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) { return ignored.Contains(Pair(a, b)); }

        static long Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? ((long)x << 32) | (uint)y : ((long)y << 32) | (uint)x;
        }

        internal static void Simulate(float dt)
        {
            bodies.RemoveAll(r => !r);
            foreach (Rigidbody r in bodies.ToArray())
                if (r.gameObject.activeInHierarchy) r.Simulate(dt);
        }

        internal static void Clear()
        {
            colliders.Clear();
            bodies.Clear();
            ignored.Clear();
        }
    }
}
