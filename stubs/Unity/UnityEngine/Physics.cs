// Stand-in for the Unity engine's physics: layers, box colliders, rigidbodies and a raycast
// that finds the nearest enabled box. Written for this project from the plug-in's calls.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct LayerMask
    {
        // The engine's built-in layer names; the game names the rest (Engine.NameLayer).
        internal static readonly Dictionary<int, string> Names = new Dictionary<int, string>
        {
            { 0, "Default" }, { 1, "TransparentFX" }, { 2, "Ignore Raycast" }, { 4, "Water" }, { 5, "UI" },
        };

        public int value { get; set; }

        public static implicit operator int(LayerMask mask)
        {
            return mask.value;
        }

        public static implicit operator LayerMask(int value)
        {
            return new LayerMask { value = value };
        }

        public static string LayerToName(int layer)
        {
            return Names.TryGetValue(layer, out string name) ? name : "";
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // The body a collider belongs to is the nearest Rigidbody on it or above it.
        internal Rigidbody AttachedBody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Rigidbody rb = t.GetComponent<Rigidbody>();
                    if (rb != null) return rb;
                }
                return null;
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        // Distance along the ray to the box, or -1 when it misses; tested in the box's own space.
        internal float Cast(Vector3 origin, Vector3 direction, float maxDistance)
        {
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Vector3 o = toLocal.MultiplyPoint3x4(origin) - center;
            Vector3 d = toLocal.MultiplyVector(direction);
            Vector3 half = size * 0.5f;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, hs = { half.x, half.y, half.z };
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(ds[i]) < 1e-9f)
                {
                    if (Mathf.Abs(os[i]) > hs[i]) return -1f;
                    continue;
                }
                float a = (-hs[i] - os[i]) / ds[i], b = (hs[i] - os[i]) / ds[i];
                near = Mathf.Max(near, Mathf.Min(a, b));
                far = Mathf.Min(far, Mathf.Max(a, b));
            }
            // The local direction carries the scale, so the ray parameter is the world distance.
            if (near > far || far < 0f) return -1f;
            float hit = Mathf.Max(near, 0f);
            return hit <= maxDistance ? hit : -1f;
        }
    }

    public class Rigidbody : Component
    {
        /// <summary>The centre of mass in the body's own space, as the game's colliders set it.</summary>
        public Vector3 centerOfMass { get; set; }

        public Vector3 worldCenterOfMass
        {
            get { return transform.TransformPoint(centerOfMass); }
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }

        public Rigidbody rigidbody
        {
            get { return collider != null ? collider.AttachedBody : null; }
        }
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            bool found = false;
            foreach (BoxCollider box in Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None))
            {
                if (!box.enabled || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
                float distance = box.Cast(origin, dir, maxDistance);
                if (distance < 0f || (found && distance >= hitInfo.distance)) continue;
                found = true;
                hitInfo = new RaycastHit { collider = box, distance = distance, point = origin + dir * distance };
            }
            return found;
        }
    }
}
