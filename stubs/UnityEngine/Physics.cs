// Plain stand-in for the Unity engine's colliders and CharacterController. There is no physics
// engine: a collider is an oriented box, and CharacterController.Move moves, stops a fall on the
// top of a collider and reports OnControllerColliderHit for every collider it overlaps.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class Collider : Component
    {
        private static readonly List<Collider> all = new List<Collider>();

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Collider()
        {
            all.Add(this);
        }

        internal static IEnumerable<Collider> Live()
        {
            all.RemoveAll(c => c.isDestroyed);
            return all.ToArray();
        }

        /// <summary>Local centre and full size of the box this collider stands for.</summary>
        internal virtual bool LocalBox(out Vector3 center, out Vector3 size)
        {
            center = Vector3.zero;
            size = Vector3.zero;
            return false;
        }

        internal virtual bool WorldBox(out Box box)
        {
            box = default;
            if (isDestroyed || !enabled || isTrigger || owner == null || !owner.activeInHierarchy || !LocalBox(out Vector3 center, out Vector3 size))
            {
                return false;
            }
            Quaternion rotation = transform.rotation;
            Vector3 scale = transform.lossyScale;
            box.center = transform.TransformPoint(center);
            box.axes = new[] { rotation * Vector3.right, rotation * Vector3.up, rotation * Vector3.forward };
            box.half = new Vector3(Math.Abs(size.x * scale.x), Math.Abs(size.y * scale.y), Math.Abs(size.z * scale.z)) * 0.5f;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool LocalBox(out Vector3 boxCenter, out Vector3 boxSize)
        {
            boxCenter = center;
            boxSize = size;
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        /// <summary>
        /// The sphere stands in as a cube of side 2 × radius, so corners count as contact where a
        /// real Unity sphere would not touch; CapsuleCollider below is boxed the same way.
        /// </summary>
        internal override bool LocalBox(out Vector3 boxCenter, out Vector3 boxSize)
        {
            boxCenter = center;
            boxSize = Vector3.one * radius * 2f;
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        internal override bool LocalBox(out Vector3 boxCenter, out Vector3 boxSize)
        {
            boxCenter = center;
            boxSize = new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f);
            return true;
        }
    }

    /// <summary>
    /// This stub gives no box and so never collides: CharacterController.Move skips it entirely,
    /// while a Unity MeshCollider collides along its mesh.
    /// </summary>
    public class MeshCollider : Collider
    {
    }

    public class ControllerColliderHit
    {
        public CharacterController controller { get; internal set; }
        public Collider collider { get; internal set; }
        public GameObject gameObject => collider.gameObject;
        public Transform transform => collider.transform;
        public Vector3 moveDirection { get; internal set; }
    }

    /// <summary>An upright capsule, kept as an axis-aligned box that does not turn with its object.</summary>
    public class CharacterController : Collider
    {
        private const float Skin = 0.02f;

        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }
        public bool isGrounded { get; private set; }

        internal override bool WorldBox(out Box box)
        {
            box = Shape();
            return enabled && !isDestroyed && gameObject.activeInHierarchy;
        }

        private Box Shape()
        {
            Vector3 scale = transform.lossyScale;
            float worldRadius = radius * Math.Max(Math.Abs(scale.x), Math.Abs(scale.z));
            float worldHeight = Math.Max(height * Math.Abs(scale.y), worldRadius * 2f);
            return new Box
            {
                center = transform.TransformPoint(center),
                axes = new[] { Vector3.right, Vector3.up, Vector3.forward },
                half = new Vector3(worldRadius, worldHeight * 0.5f, worldRadius)
            };
        }

        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled || isDestroyed)
            {
                return CollisionFlags.None;
            }

            List<Box> others = new List<Box>();
            List<Collider> colliders = new List<Collider>();
            foreach (Collider collider in Live())
            {
                if (collider != this && !IsUnder(collider.transform) && collider.WorldBox(out Box box))
                {
                    others.Add(box);
                    colliders.Add(collider);
                }
            }

            // Sideways motion is applied in full with nothing blocking it, so the controller
            // passes into walls and only reports them afterwards as Sides. Unity's Move stops and
            // slides along walls instead.
            transform.position += new Vector3(motion.x, 0f, motion.z);
            CollisionFlags flags = CollisionFlags.None;
            if (motion.y != 0f)
            {
                float bottomBefore = Shape().Bottom;
                // Upward motion is never stopped and CollisionFlags.Above is never set here,
                // whereas Unity halts at a ceiling and reports Above.
                transform.position += new Vector3(0f, motion.y, 0f);
                if (motion.y < 0f)
                {
                    Box shape = Shape();
                    float landing = float.NegativeInfinity;
                    foreach (Box other in others)
                    {
                        float top = other.Top;
                        if (top <= bottomBefore + Skin && top >= shape.Bottom && shape.OverlapsFlat(other))
                        {
                            landing = Math.Max(landing, top);
                        }
                    }
                    if (!float.IsNegativeInfinity(landing))
                    {
                        transform.position += new Vector3(0f, landing - shape.Bottom, 0f);
                        flags |= CollisionFlags.Below;
                    }
                }
            }

            Box final = Shape();
            isGrounded = false;
            List<Collider> touched = new List<Collider>();
            for (int i = 0; i < others.Count; i++)
            {
                if (Math.Abs(others[i].Top - final.Bottom) <= Skin && final.OverlapsFlat(others[i]))
                {
                    isGrounded = true;
                }
                if (final.Overlaps(others[i], Skin))
                {
                    touched.Add(colliders[i]);
                }
            }

            foreach (Collider collider in touched)
            {
                ControllerColliderHit hit = new ControllerColliderHit { controller = this, collider = collider, moveDirection = motion.normalized };
                foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
                {
                    if (isDestroyed || !enabled)
                    {
                        return flags;
                    }
                    if (behaviour.isActiveAndEnabled)
                    {
                        PlayerLoop.Send(behaviour, "OnControllerColliderHit", hit);
                    }
                }
            }
            return flags | (touched.Count > 0 ? CollisionFlags.Sides : CollisionFlags.None);
        }

        private bool IsUnder(Transform other)
        {
            for (Transform current = other; current != null; current = current.parent)
            {
                if (current == transform)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>An oriented box: centre, three unit axes and the half size along each.</summary>
    internal struct Box
    {
        public Vector3 center;
        public Vector3[] axes;
        public Vector3 half;

        private float Extent(Vector3 direction)
        {
            return Math.Abs(Vector3.Dot(axes[0], direction)) * half.x
                + Math.Abs(Vector3.Dot(axes[1], direction)) * half.y
                + Math.Abs(Vector3.Dot(axes[2], direction)) * half.z;
        }

        public float Top => center.y + Extent(Vector3.up);
        public float Bottom => center.y - Extent(Vector3.up);

        /// <summary>Whether the two boxes' footprints on the ground overlap.</summary>
        public bool OverlapsFlat(Box other)
        {
            return Math.Abs(center.x - other.center.x) < Extent(Vector3.right) + other.Extent(Vector3.right)
                && Math.Abs(center.z - other.center.z) < Extent(Vector3.forward) + other.Extent(Vector3.forward);
        }

        /// <summary>Separating-axis test between two oriented boxes, each grown by margin.</summary>
        public bool Overlaps(Box other, float margin)
        {
            List<Vector3> tests = new List<Vector3>(15);
            tests.AddRange(axes);
            tests.AddRange(other.axes);
            foreach (Vector3 a in axes)
            {
                foreach (Vector3 b in other.axes)
                {
                    Vector3 cross = Vector3.Cross(a, b);
                    if (cross.sqrMagnitude > 1e-6f)
                    {
                        tests.Add(cross.normalized);
                    }
                }
            }
            Vector3 between = other.center - center;
            foreach (Vector3 axis in tests)
            {
                if (Math.Abs(Vector3.Dot(between, axis)) > Extent(axis) + other.Extent(axis) + margin)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
