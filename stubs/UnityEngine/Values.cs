// Stand-in for Unity's value types and maths helpers (Vector2/3, Color, Color32, Rect, RectOffset,
// Mathf, ColorUtility, Random), doing the real arithmetic the plug-in relies on.
using System;

namespace UnityEngine
{
	public struct Vector2
	{
		public float x, y;

		public Vector2(float x, float y)
		{
			this.x = x;
			this.y = y;
		}

		public static Vector2 zero => new Vector2(0f, 0f);
		public static Vector2 one => new Vector2(1f, 1f);

		public static float Distance(Vector2 a, Vector2 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
	}

	public struct Vector3
	{
		public float x, y, z;

		public Vector3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public static Vector3 up => new Vector3(0f, 1f, 0f);

		public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
		public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
	}

	public struct Color
	{
		public float r, g, b, a;

		public Color(float r, float g, float b, float a = 1f)
		{
			this.r = r;
			this.g = g;
			this.b = b;
			this.a = a;
		}

		public static Color white => new Color(1f, 1f, 1f);
		public static Color clear => new Color(0f, 0f, 0f, 0f);

		public static implicit operator Color32(Color c) => new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));

		static byte ToByte(float value) => (byte)Math.Round(Mathf.Clamp01(value) * 255f);
	}

	public struct Color32
	{
		public byte r, g, b, a;

		public Color32(byte r, byte g, byte b, byte a)
		{
			this.r = r;
			this.g = g;
			this.b = b;
			this.a = a;
		}

		public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
	}

	public struct Rect
	{
		public float x, y, width, height;

		public Rect(float x, float y, float width, float height)
		{
			this.x = x;
			this.y = y;
			this.width = width;
			this.height = height;
		}
	}

	public class RectOffset
	{
		public int left, right, top, bottom;

		public RectOffset()
		{
		}

		public RectOffset(int left, int right, int top, int bottom)
		{
			this.left = left;
			this.right = right;
			this.top = top;
			this.bottom = bottom;
		}
	}

	public static class Mathf
	{
		/// <summary>
		/// With NaN these float Max and Min give NaN, as System.Math does, unlike Unity's Mathf,
		/// which compares with &gt; or &lt; and returns the second argument whenever that
		/// comparison fails.
		/// </summary>
		public static float Max(float a, float b) => Math.Max(a, b);
		public static int Max(int a, int b) => Math.Max(a, b);
		public static float Min(float a, float b) => Math.Min(a, b);
		public static int Min(int a, int b) => Math.Min(a, b);
		public static float Clamp01(float value) => Math.Max(0f, Math.Min(1f, value));
		public static int CeilToInt(float value) => (int)Math.Ceiling(value);
	}

	public static class ColorUtility
	{
		// Six hex digits, red, green then blue, each channel rounded from 0..1 to 0..255.
		public static string ToHtmlStringRGB(Color color)
		{
			Color32 c = color;
			return $"{c.r:X2}{c.g:X2}{c.b:X2}";
		}
	}

	public static class Random
	{
		static readonly System.Random _random = new System.Random();

		// The maximum is excluded.
		public static int Range(int minInclusive, int maxExclusive) => _random.Next(minInclusive, maxExclusive);
	}
}
