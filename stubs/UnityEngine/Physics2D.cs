// Stand-in for Unity's 2D physics: colliders and bodies hold what is set; queries test collider bounds, nothing is simulated.
using System.Linq;

namespace UnityEngine
{
    public enum RigidbodyType2D { Dynamic = 0, Kinematic = 1, Static = 2 }
    public enum CollisionDetectionMode2D { Discrete = 0, Continuous = 1 }
    public enum ForceMode2D { Force = 0, Impulse = 1 }

    public static class Physics2D
    {
        public const int DefaultRaycastLayers = -5;
        public static Vector2 gravity { get; set; } = new Vector2(0f, -9.81f);

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => First(RaycastAll(origin, direction, distance, layerMask));
        public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction) => RaycastAll(origin, direction, float.PositiveInfinity, DefaultRaycastLayers);
        public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction, float distance) => RaycastAll(origin, direction, distance, DefaultRaycastLayers);
        public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction, float distance, int layerMask) => Cast(origin, direction.normalized, distance, layerMask);
        public static int RaycastNonAlloc(Vector2 origin, Vector2 direction, RaycastHit2D[] results, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => Fill(RaycastAll(origin, direction, distance, layerMask), results);
        public static RaycastHit2D Linecast(Vector2 start, Vector2 end, int layerMask = DefaultRaycastLayers) => First(LinecastAll(start, end, layerMask));
        public static RaycastHit2D[] LinecastAll(Vector2 start, Vector2 end, int layerMask = DefaultRaycastLayers) => Cast(start, (end - start).normalized, (end - start).magnitude, layerMask);
        public static int LinecastNonAlloc(Vector2 start, Vector2 end, RaycastHit2D[] results, int layerMask = DefaultRaycastLayers) => Fill(LinecastAll(start, end, layerMask), results);
        /// <summary>
        /// BoxCast always returns an empty hit in this stub, unlike Unity, which sweeps the box
        /// along the direction against colliders.
        /// </summary>
        public static RaycastHit2D BoxCast(Vector2 origin, Vector2 size, float angle, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => default;
        public static Collider2D OverlapPoint(Vector2 point, int layerMask = DefaultRaycastLayers) => OverlapCircleAll(point, 0f, layerMask).FirstOrDefault();
        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask = DefaultRaycastLayers) => Colliders(layerMask).Where(c => c.Overlaps(point, radius)).ToArray();
        public static int OverlapCircleNonAlloc(Vector2 point, float radius, Collider2D[] results, int layerMask = DefaultRaycastLayers) => Fill(OverlapCircleAll(point, radius, layerMask), results);
        /// <summary>
        /// The angle is ignored here, unlike Unity, which rotates the box before testing; the box
        /// is tested against each collider's axis-aligned bounds.
        /// </summary>
        public static Collider2D[] OverlapBoxAll(Vector2 point, Vector2 size, float angle, int layerMask = DefaultRaycastLayers) => Colliders(layerMask).Where(c => { Bounds b = c.bounds; return Mathf.Abs(b.center.x - point.x) <= b.extents.x + size.x * 0.5f && Mathf.Abs(b.center.y - point.y) <= b.extents.y + size.y * 0.5f; }).ToArray();
        /// <summary>
        /// IgnoreCollision does nothing in this stub, unlike Unity, which stops contacts between
        /// the two colliders.
        /// </summary>
        public static void IgnoreCollision(Collider2D collider1, Collider2D collider2, bool ignore = true) { }
        public static void SyncTransforms() { }

        // Queries test the axis-aligned bounds of the enabled colliders in the scene on the masked layers.
        static int prunedFrame = -1;
        static Collider2D[] Colliders(int mask)
        {
            if (prunedFrame != Time.frameCount)
            {
                prunedFrame = Time.frameCount;
                Collider2D.s_All.RemoveAll(c => c.m_Destroyed || c.m_GameObject == null || c.m_GameObject.m_Destroyed);
            }
            return Collider2D.s_All.Where(c => !c.m_Destroyed && c.enabled && (mask & (1 << c.m_GameObject.layer)) != 0 && c.m_GameObject.activeInHierarchy).ToArray();
        }

        static RaycastHit2D[] Cast(Vector2 origin, Vector2 dir, float distance, int mask)
        {
            var hits = new System.Collections.Generic.List<RaycastHit2D>();
            foreach (Collider2D c in Colliders(mask))
                if (c.Hit(origin, dir, distance, out float near, out Vector2 normal))
                    hits.Add(new RaycastHit2D { collider = c, point = origin + dir * near, normal = normal, distance = near });
            return hits.OrderBy(h => h.distance).ToArray();
        }

        // Where a ray enters an axis-aligned box, within distance: its distance there and the face's normal.
        internal static bool HitBox(Bounds b, Vector2 origin, Vector2 dir, float distance, out float near, out float far, out Vector2 normal)
        {
            near = 0f; far = distance;
            normal = -dir;
            for (int axis = 0; axis < 2; axis++)
            {
                float o = origin[axis], d = dir[axis], min = b.min[axis], max = b.max[axis];
                if (Mathf.Abs(d) < 1e-6f) { if (o < min || o > max) return false; continue; }
                float t1 = (min - o) / d, t2 = (max - o) / d;
                if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
                if (t1 > near) { near = t1; normal = axis == 0 ? new Vector2(-Mathf.Sign(d), 0f) : new Vector2(0f, -Mathf.Sign(d)); }
                far = Mathf.Min(far, t2);
                if (near > far) return false;
            }
            return true;
        }

        static RaycastHit2D First(RaycastHit2D[] hits) => hits.Length > 0 ? hits[0] : default;

        static int Fill<T>(T[] found, T[] results)
        {
            int count = Mathf.Min(found.Length, results.Length);
            System.Array.Copy(found, results, count);
            return count;
        }
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; set; }
        public Vector2 point { get; set; }
        public Vector2 normal { get; set; }
        public float distance { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
        public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
    }

    public struct ContactPoint2D
    {
        public Vector2 point { get; internal set; }
        public Vector2 normal { get; internal set; }
    }

    public class Collision2D
    {
        internal ContactPoint2D[] contacts = new ContactPoint2D[0];
        public Collider2D collider { get; internal set; }
        public Vector2 relativeVelocity { get; internal set; }
        Component Owner => collider == null ? null : collider.attachedRigidbody != null ? collider.attachedRigidbody : collider;
        public GameObject gameObject => Owner != null ? Owner.gameObject : null;
        public Transform transform => Owner != null ? Owner.transform : null;
        public int contactCount => contacts.Length;
        public ContactPoint2D GetContact(int index) => contacts[index];
    }

    public class Collider2D : Behaviour
    {
        internal static readonly System.Collections.Generic.List<Collider2D> s_All = new System.Collections.Generic.List<Collider2D>();
        protected Collider2D() => s_All.Add(this);
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();
        protected virtual Vector3 extents => Vector3.zero;
        public Bounds bounds => new Bounds(transform.TransformPoint(offset), extents * 2f);
        public Vector2 ClosestPoint(Vector2 position)
        {
            Bounds b = bounds;
            return new Vector2(Mathf.Clamp(position.x, b.min.x, b.max.x), Mathf.Clamp(position.y, b.min.y, b.max.y));
        }
        // The shape tests behind the queries: a collider is its bounds unless it says otherwise.
        internal virtual bool Hit(Vector2 origin, Vector2 dir, float distance, out float near, out Vector2 normal) =>
            Physics2D.HitBox(bounds, origin, dir, distance, out near, out _, out normal);
        internal virtual bool Overlaps(Vector2 point, float radius) => (ClosestPoint(point) - point).sqrMagnitude <= radius * radius;
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        protected override Vector3 extents { get { Vector3 s = transform.lossyScale; return new Vector3(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y), 0f) * 0.5f; } }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;
        /// <summary>
        /// A circle takes part in queries as its bounding square in this stub, because it does not
        /// override Hit or Overlaps, unlike Unity, which tests the round shape.
        /// </summary>
        protected override Vector3 extents { get { Vector3 s = transform.lossyScale; float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y)); return new Vector3(r, r, 0f); } }
    }

    public class Rigidbody2D : Component
    {
        /// <summary>
        /// Nothing integrates velocity, gravity or drag in this stub, unlike Unity, where a Dynamic
        /// body moves on every physics step.
        /// </summary>
        public Vector2 velocity { get; set; }
        public float angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public float gravityScale { get; set; } = 1f;
        public RigidbodyType2D bodyType { get; set; }
        public bool freezeRotation { get; set; }
        public CollisionDetectionMode2D collisionDetectionMode { get; set; }
        bool sleeping;
        public Vector2 position { get => transform.position; set => transform.position = new Vector3(value.x, value.y, transform.position.z); }
        public float rotation { get => transform.eulerAngles.z; set => transform.rotation = Quaternion.Euler(0f, 0f, value); }
        public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force)
        {
            if (bodyType != RigidbodyType2D.Dynamic) return;
            // Velocity changes at once in this stub, unlike Unity, which applies the force during
            // the next physics step; force (10, 0), mass 2 and fixedDeltaTime 0.02 add 0.1 to
            // velocity x.
            velocity += force / mass * (mode == ForceMode2D.Impulse ? 1f : Time.fixedDeltaTime);
            sleeping = false;
        }
        public void AddTorque(float torque, ForceMode2D mode = ForceMode2D.Force)
        {
            if (bodyType != RigidbodyType2D.Dynamic || freezeRotation) return;
            angularVelocity += torque / mass * Mathf.Rad2Deg * (mode == ForceMode2D.Impulse ? 1f : Time.fixedDeltaTime);
            sleeping = false;
        }
        public bool IsSleeping() => sleeping;
        public void Sleep() => sleeping = true;
        public void WakeUp() => sleeping = false;
        /// <summary>
        /// The body jumps to the position at once here, unlike Unity, which moves it during the
        /// next physics step.
        /// </summary>
        public void MovePosition(Vector2 position) => this.position = position;
        public void MoveRotation(float angle) => rotation = angle;
    }
}
