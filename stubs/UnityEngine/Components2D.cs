// Stand-in for Unity's engine: renderers, camera, audio and 2D physics components (plain data; colliders answer OverlapPoint in world space).
using System;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled = true;
        public int sortingOrder;
        public string sortingLayerName = "Default";
        public Material material;
        public Material sharedMaterial { get { return material; } set { material = value; } }
        public bool isVisible { get { return enabled && gameObject.activeInHierarchy; } }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
        public bool flipX;
        public bool flipY;
    }

    public class Camera : Behaviour
    {
        public RenderTexture targetTexture;
        public float orthographicSize = 5f;
        public bool orthographic = true;
        public Color backgroundColor;
        public float depth;

        public static Camera main
        {
            get
            {
                foreach (Object o in EngineLoop.FindAll(typeof(Camera), false))
                    if (((Camera)o).gameObject.tag == "MainCamera") return (Camera)o;
                return null;
            }
        }
    }

    /// <summary>Nothing is heard: play calls record what would be playing.</summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public bool loop;
        public bool mute;
        public bool playOnAwake = true;
        public AudioClip lastOneShot;
        bool _playing;

        public bool isPlaying { get { return _playing && clip != null; } }
        public void Play() { _playing = true; }
        public void Stop() { _playing = false; }
        public void Pause() { _playing = false; }
        public void PlayOneShot(AudioClip clip) { lastOneShot = clip; }
        public void PlayOneShot(AudioClip clip, float volumeScale) { lastOneShot = clip; }
    }

    public class Collider2D : Behaviour
    {
        public Vector2 offset;
        public bool isTrigger;

        public Rigidbody2D attachedRigidbody { get { return GetComponentInParent<Rigidbody2D>(); } }

        /// <summary>True when the world point is inside this enabled collider of an active object.</summary>
        public bool OverlapPoint(Vector2 point)
        {
            if (!enabled || !gameObject.activeInHierarchy) return false;
            return Contains(point);
        }

        internal virtual bool Contains(Vector2 p) { return false; }

        internal Vector2 ToWorld(Vector2 local)
        {
            return transform.TransformPoint(new Vector3(local.x + offset.x, local.y + offset.y, 0f));
        }

        public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size = Vector2.one;

        internal override bool Contains(Vector2 p) { return bounds.Contains(new Vector3(p.x, p.y, bounds.center.z)); }

        public override Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                Vector2 c = ToWorld(Vector2.zero);
                var b = new Bounds(new Vector3(c.x, c.y, transform.position.z), new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), 0f));
                return b;
            }
        }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius = 0.5f;

        internal override bool Contains(Vector2 p)
        {
            Vector3 s = transform.lossyScale;
            return Vector2.Distance(ToWorld(Vector2.zero), p) <= radius * Math.Max(Math.Abs(s.x), Math.Abs(s.y));
        }
    }

    public class PolygonCollider2D : Collider2D
    {
        public Vector2[] points = new Vector2[0];

        // Even-odd ray test on the points placed in world space.
        internal override bool Contains(Vector2 p)
        {
            if (points == null || points.Length < 3) return false;
            bool inside = false;
            for (int i = 0, j = points.Length - 1; i < points.Length; j = i++)
            {
                Vector2 a = ToWorld(points[i]), b = ToWorld(points[j]);
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
            }
            return inside;
        }
    }

    public enum RigidbodyType2D { Dynamic = 0, Kinematic = 1, Static = 2 }

    public class Rigidbody2D : Component
    {
        public RigidbodyType2D bodyType;
        public float gravityScale = 1f;
        public Vector2 velocity;
        public bool simulated = true;
        public bool isKinematic { get { return bodyType == RigidbodyType2D.Kinematic; } set { bodyType = value ? RigidbodyType2D.Kinematic : RigidbodyType2D.Dynamic; } }
        public Vector2 position { get { return transform.position; } set { transform.position = new Vector3(value.x, value.y, transform.position.z); } }
        public void MovePosition(Vector2 p) { position = p; }
    }
}
