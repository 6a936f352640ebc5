// Stand-in for Unity's renderers, particles and physics bodies (not Unity): values only; nothing is drawn or simulated.
namespace UnityEngine
{
    public enum ForceMode { Impulse }

    public static class Physics
    {
        public static Vector3 gravity { get; } = new Vector3(0f, -9.81f, 0f);
    }

    public class Renderer : Component
    {
        public int sortingOrder;
        public Material sharedMaterial;
        private Material _instance;

        /// <summary>The renderer's own copy of sharedMaterial, made on first use.</summary>
        public Material material
        {
            get
            {
                if (_instance == null && sharedMaterial != null) sharedMaterial = _instance = new Material(sharedMaterial);
                return _instance;
            }
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
    }

    /// <summary>Alive for its duration from first use.</summary>
    public sealed class ParticleSystem : Component
    {
        public float duration = 5f;
        [System.NonSerialized] private float _startedAt = -1f;

        /// <summary>
        /// Unity reports whether the system still emits or has particles; here duration is timed
        /// from the first call.
        /// </summary>
        public bool IsAlive(bool withChildren)
        {
            if (_startedAt < 0f) _startedAt = Time.time;
            return Time.time - _startedAt < duration;
        }
    }

    public sealed class Rigidbody : Component
    {
        public bool useGravity = true, isKinematic;
        public Vector3 linearVelocity, angularVelocity;
        [System.NonSerialized] private bool _sleeping;

        public void Sleep() => _sleeping = true;

        public void WakeUp() => _sleeping = false;

        public bool IsSleeping() => _sleeping;

        /// <summary>
        /// Only wakes the body here; Unity's AddForce and AddTorque also change its velocity.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode) => _sleeping = false;

        public void AddTorque(Vector3 torque, ForceMode mode) => _sleeping = false;
    }

    public class Collision
    {
        public GameObject gameObject;
        public Vector3 relativeVelocity;
    }
}
