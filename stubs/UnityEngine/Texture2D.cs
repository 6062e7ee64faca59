// Stand-in for the Unity engine: UnityEngine.Texture2D, pixels kept in memory (nothing is drawn).
namespace UnityEngine
{
    public class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        { this.width = width; this.height = height; format = textureFormat; pixels = new Color[width * height]; }
        public TextureFormat format { get; }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        /// <summary>
        /// Always clamps, ignoring wrapMode; Unity may repeat instead.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        /// <summary>
        /// A wrong-length array is ignored; Unity reports too short ones as an error.
        /// </summary>
        public void SetPixels(Color[] colors) { if (colors.Length == pixels.Length) colors.CopyTo(pixels, 0); }
        public void SetPixels32(Color32[] colors) { if (colors.Length == pixels.Length) for (int i = 0; i < colors.Length; i++) pixels[i] = colors[i]; }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        static Texture2D white;
        public static Texture2D whiteTexture { get { if (!white) { white = new Texture2D(4, 4); var c = new Color[16]; for (int i = 0; i < 16; i++) c[i] = Color.white; white.SetPixels(c); } return white; } }
    }
}
