// Stand-in for Unity's textures and sprites: they hold their pixels; nothing is drawn.
namespace UnityEngine
{
	public enum TextureFormat { RGBA32 }

	public enum FilterMode { Point, Bilinear }

	public enum TextureWrapMode { Repeat, Clamp }

	public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter, MiddleRight }

	public class Texture : Object
	{
		public int width { get; protected set; }
		public int height { get; protected set; }
		public FilterMode filterMode;
		public TextureWrapMode wrapMode;
	}

	public class Texture2D : Texture
	{
		Color32[] _pixels;

		public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = false)
		{
			this.width = width;
			this.height = height;
			_pixels = new Color32[width * height];
		}

		public void SetPixels32(Color32[] colors) => _pixels = (Color32[])colors.Clone();

		// Pixels would go to the GPU here; they are already where they are read from.
		public void Apply()
		{
		}
	}

	public class Sprite : Object
	{
		public Texture2D texture { get; private set; }

		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture };
	}
}
