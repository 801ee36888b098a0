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
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public bool flipX;
    }

    public class Camera : Behaviour
    {
        public RenderTexture targetTexture;
    }

    /// <summary>Nothing is heard.</summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip;

        public void Play() { }
        public void Stop() { }
        public void PlayOneShot(AudioClip clip) { }
    }

    public class Collider2D : Behaviour
    {
        public Vector2 offset;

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
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size = Vector2.one;

        internal override bool Contains(Vector2 p)
        {
            // The box is tested axis-aligned around its world centre, so the object's rotation is
            // ignored, unlike Unity, where a BoxCollider2D turns with its transform.
            Vector3 s = transform.lossyScale;
            Vector2 c = ToWorld(Vector2.zero);
            float ex = Math.Abs(size.x * s.x) * 0.5f, ey = Math.Abs(size.y * s.y) * 0.5f;
            return p.x >= c.x - ex && p.x <= c.x + ex && p.y >= c.y - ey && p.y <= c.y + ey;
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

    public class Rigidbody2D : Component { }
}
