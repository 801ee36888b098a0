// Stand-in for Unity's engine: asset types (TextAsset, Sprite, AudioClip, Material, textures); art is a blank placeholder with a name.
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] _bytes;
        public TextAsset(string text) { _bytes = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { _bytes = bytes; }

        public string text
        {
            get
            {
                int skip = _bytes.Length >= 3 && _bytes[0] == 0xEF && _bytes[1] == 0xBB && _bytes[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(_bytes, skip, _bytes.Length - skip);
            }
        }

        public override string ToString() { return text; }
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { }
    }

    public enum RenderTextureFormat { ARGB32 = 0 }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { }
    }

    public class Sprite : Object
    {
        // A placeholder sprite is one unit square.
        public Bounds bounds = new Bounds(Vector3.zero, new Vector3(1f, 1f, 0f));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            // Texture and pivot are ignored: bounds stay centred on zero, while Unity offsets them
            // by the pivot; 100 is Unity's default pixels per unit.
            return new Sprite { bounds = new Bounds(Vector3.zero, new Vector3(rect.width / 100f, rect.height / 100f, 0f)) };
        }
    }

    public class AudioClip : Object { }

    public class Shader : Object { }

    public class Material : Object
    {
        public Material(Shader shader) { }
    }
}
