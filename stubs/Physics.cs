// Stand-in for Unity's physics (a plain stand-in, not PhysX): rigid bodies under gravity and forces,
// axis-aligned box colliders, and casts straight up or down against them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, VelocityChange = 2 }

    [Flags]
    public enum RigidbodyConstraints { None = 0, FreezeRotationX = 16, FreezeRotationZ = 64 }

    public enum QueryTriggerInteraction { Ignore = 1, Collide = 2 }

    public class Rigidbody : Component
    {
        public Vector3 velocity, angularVelocity, centerOfMass;
        public float mass = 1f;
        public bool useGravity = true, isKinematic;
        public RigidbodyConstraints constraints;
        private Vector3 _force;
        private Quaternion? _moveRotation;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 worldCenterOfMass => position + rotation * centerOfMass;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.VelocityChange) velocity += force;
            else _force += force;
        }

        public Vector3 GetAccumulatedForce() => _force;
        public void MoveRotation(Quaternion rot) => _moveRotation = rot;
        /// <summary>
        /// Empty here: bodies in this stub never sleep, while in Unity WakeUp wakes a sleeping body
        /// so that it simulates again.
        /// </summary>
        public void WakeUp() { }

        internal void Step(float dt)
        {
            if (useGravity) velocity += Physics.gravity * dt;
            velocity += _force / mass * dt;
            _force = Vector3.zero;
            if ((constraints & RigidbodyConstraints.FreezeRotationX) != 0) angularVelocity.x = 0f;
            if ((constraints & RigidbodyConstraints.FreezeRotationZ) != 0) angularVelocity.z = 0f;
            position += velocity * dt;
            rotation = _moveRotation ?? Quaternion.AngleAxis(angularVelocity.magnitude * dt * Mathf.Rad2Deg, angularVelocity) * rotation;
            _moveRotation = null;

            // The body's own boxes are put on top of a static solid box they sink into from above.
            var colliders = Object.FindObjectsOfType<Collider>();
            // Unlike PhysX, which resolves contacts on every side with friction, this only pushes
            // a body up out of static boxes: bodies pass through each other, and a body passes
            // through a static box whose top is above the body's centre.
            foreach (var own in colliders)
            {
                if (own.attachedRigidbody != this) continue;
                foreach (var other in colliders)
                {
                    if (other.isTrigger || other.attachedRigidbody != null) continue;
                    Bounds a = own.bounds, b = other.bounds;
                    if (a.min.x >= b.max.x || a.max.x <= b.min.x || a.min.z >= b.max.z || a.max.z <= b.min.z
                        || a.min.y >= b.max.y || b.max.y >= a.center.y) continue;
                    position += Vector3.up * (b.max.y - a.min.y);
                    if (velocity.y < 0f) velocity.y = 0f;
                }
            }
        }
    }

    // An axis-aligned box: size about center, from the object's position.
    public class Collider : Component
    {
        /// <summary>
        /// Unity's Collider has no center or size, since those belong to BoxCollider; here every
        /// collider is such a box, and its bounds ignore the object's rotation.
        /// </summary>
        public Vector3 center, size = Vector3.one;
        public bool isTrigger;

        public Bounds bounds => new(transform.position + center, size);
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }

    public struct Bounds
    {
        public Vector3 center, size;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 min => center - size / 2f;
        public Vector3 max => center + size / 2f;
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        public static Vector3 gravity = new(0f, -9.81f, 0f);

        public static void Simulate(float step)
        {
            foreach (var body in Object.FindObjectsOfType<Rigidbody>())
                if (!body.isKinematic) body.Step(step);
        }

        // A ray does not report a box that it starts inside.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
                                   int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            foreach (var hit in Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction))
                if (hit.distance > 0f && (hitInfo.collider == null || hit.distance < hitInfo.distance)) hitInfo = hit;
            return hitInfo.collider != null;
        }

        // A box that already overlaps the start sphere is reported at distance 0.
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance,
                                                 int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        // Sweeps a sphere (a ray when the radius is 0) straight up or down.
        private static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask,
                                             QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            // A direction with no downward part is swept upward, while Unity casts along the given
            // direction.
            bool down = direction.y < 0f;
            foreach (var box in Object.FindObjectsOfType<Collider>())
            {
                if ((layerMask & (1 << box.gameObject.layer)) == 0) continue;
                if (box.isTrigger && query == QueryTriggerInteraction.Ignore) continue;
                Bounds b = box.bounds;
                var near = new Vector3(Mathf.Clamp(origin.x, b.min.x, b.max.x), Mathf.Clamp(origin.y, b.min.y, b.max.y),
                                       Mathf.Clamp(origin.z, b.min.z, b.max.z));
                float side = MathF.Sqrt((origin.x - near.x) * (origin.x - near.x) + (origin.z - near.z) * (origin.z - near.z));
                if (side > radius) continue;
                if ((origin - near).magnitude <= radius)
                {
                    hits.Add(new RaycastHit { point = origin, normal = -direction, collider = box });
                    continue;
                }
                float face = down ? b.max.y : b.min.y;
                float lift = MathF.Sqrt(radius * radius - side * side);
                float distance = down ? origin.y - lift - face : face - lift - origin.y;
                if (distance < 0f || distance > maxDistance) continue;
                var point = new Vector3(near.x, face, near.z);
                Vector3 centre = origin + direction.normalized * distance;
                hits.Add(new RaycastHit
                {
                    point = point,
                    normal = radius > 0f ? (centre - point) / radius : -direction.normalized,
                    distance = distance,
                    collider = box,
                });
            }
            return hits;
        }
    }
}
