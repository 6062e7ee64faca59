// Stand-in for the Unity engine: UnityEngine.Sprite, a region of a texture.
namespace UnityEngine
{
    public class Sprite : Object
    {
        public Texture2D texture { get; set; }
        public Rect textureRect { get; set; }
        public Rect rect => textureRect;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, textureRect = rect };
    }
}
