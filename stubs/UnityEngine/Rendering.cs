// Stand-in for Unity: textures, sprites, sprite renderers and audio. Not Unity; only the members
// TowerTime's client calls. Nothing is drawn or heard: renderers only hold what they would show,
// and an AudioSource counts the clips it was given (StandIn.SoundsPlayed).
namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteDrawMode { Simple, Tiled = 2 }
    public enum SpriteTileMode { Continuous }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        readonly Color32[] _pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        static Texture2D _white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white != null) return _white;
                _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "white" };
                for (int i = 0; i < 16; i++) _white._pixels[i] = new Color32(255, 255, 255, 255);
                return _white;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = color;
        }

        public void SetPixels32(Color32[] colors) => System.Array.Copy(colors, _pixels, System.Math.Min(colors.Length, _pixels.Length));

        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; }
        /// <summary>Normalized pivot, as given to Create.</summary>
        internal Vector2 normalizedPivot;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { rect = rect, normalizedPivot = pivot, pixelsPerUnit = pixelsPerUnit };

        public Bounds bounds
        {
            get
            {
                var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f);
                return new Bounds(new Vector3((0.5f - normalizedPivot.x) * size.x, (0.5f - normalizedPivot.y) * size.y, 0f), size);
            }
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public SpriteTileMode tileMode { get; set; }
        public Vector2 size { get; set; }
    }

    public sealed class AudioClip : Object
    {
        float[] _samples;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, _samples = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            System.Array.Copy(data, 0, _samples, offsetSamples, System.Math.Min(data.Length, _samples.Length - offsetSamples));
            return true;
        }
    }

    public sealed class AudioSource : Component
    {
        public void PlayOneShot(AudioClip clip)
        {
            if (clip == null) return;
            StandIn.SoundsPlayed.TryGetValue(clip.name, out int n);
            StandIn.SoundsPlayed[clip.name] = n + 1;
        }
    }
}
