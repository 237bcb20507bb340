// Stand-in for the Unity engine (UnityEngine.dll): vectors, rotations, colours, gradients and
// random numbers, doing the real maths so the effects' results are what Unity would give.
using System;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
	/// <summary>A 2D vector (mesh UVs).</summary>
	public struct Vector2
	{
		public float x, y;

		public Vector2(float x, float y) => (this.x, this.y) = (x, y);
	}

	/// <summary>A 3D vector (positions, scales, torques).</summary>
	public struct Vector3
	{
		public float x, y, z;

		public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);

		public static Vector3 one => new Vector3(1f, 1f, 1f);

		public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
		public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

		// Invariant culture, so the host prints the same on any machine.
		public override string ToString() =>
			string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
	}

	/// <summary>A rotation as a unit quaternion.</summary>
	public struct Quaternion
	{
		private const float DEG_TO_RAD = (float)(Math.PI / 180.0);

		public float x, y, z, w;

		public Quaternion(float x, float y, float z, float w) => (this.x, this.y, this.z, this.w) = (x, y, z, w);

		public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

		/// <summary>
		///     Degrees about z, then x, then y (Unity's order), i.e. Y * X * Z.
		/// </summary>
		public static Quaternion Euler(float x, float y, float z) =>
			Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);

		private static Quaternion Axis(float ax, float ay, float az, float degrees)
		{
			var half = degrees * DEG_TO_RAD * 0.5f;
			var s = (float)Math.Sin(half);
			return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
		}

		/// <summary>Hamilton product: applies b first, then a.</summary>
		public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
			a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
			a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
			a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
			a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

		/// <summary>
		///     The Euler angles (degrees, 0 to 360) that Euler would turn back into this rotation,
		///     read from the rotation matrix of Y * X * Z.
		/// </summary>
		public Vector3 eulerAngles
		{
			get
			{
				// Clamped because rounding can push the sine a hair past 1.
				var sinX = Math.Max(-1.0, Math.Min(1.0, 2.0 * (w * x - y * z)));
				var ex = Math.Asin(sinX);
				var ey = Math.Atan2(2.0 * (x * z + w * y), 1.0 - 2.0 * (x * x + y * y));
				var ez = Math.Atan2(2.0 * (x * y + w * z), 1.0 - 2.0 * (x * x + z * z));
				return new Vector3(Degrees(ex), Degrees(ey), Degrees(ez));
			}
		}

		private static float Degrees(double radians)
		{
			var degrees = (float)(radians * 180.0 / Math.PI);
			return degrees < 0f ? degrees + 360f : degrees;
		}
	}

	/// <summary>An RGBA colour, each channel 0 to 1.</summary>
	public struct Color
	{
		public float r, g, b, a;

		public Color(float r, float g, float b, float a = 1f) => (this.r, this.g, this.b, this.a) = (r, g, b, a);
	}

	/// <summary>A screen rectangle, in pixels from the top left.</summary>
	public struct Rect
	{
		public float x, y, width, height;

		public Rect(float x, float y, float width, float height) =>
			(this.x, this.y, this.width, this.height) = (x, y, width, height);
	}

	/// <summary>Float helpers.</summary>
	public static class Mathf
	{
		public static float Clamp(float value, float min, float max) =>
			value < min ? min : value > max ? max : value;
	}

	/// <summary>Random numbers, all from one generator.</summary>
	public static class Random
	{
		// 2^24 steps: a float's full precision in 0..1, with both ends reachable.
		private const int STEPS = 1 << 24;

		private static System.Random m_random = new System.Random();

		/// <summary>0 to 1, both included.</summary>
		public static float value => m_random.Next(STEPS + 1) / (float)STEPS;

		/// <summary>min to max, both included.</summary>
		public static float Range(float min, float max) => min + (max - min) * value;

		/// <summary>min included, max excluded.</summary>
		public static int Range(int min, int max) => m_random.Next(min, max);

		/// <summary>Random hue, saturation and value, fully opaque.</summary>
		public static Color ColorHSV() => HsvToRgb(value, value, value);

		private static Color HsvToRgb(float h, float s, float v)
		{
			// Six sectors of the colour wheel; f is how far into its sector the hue is.
			var scaled = h * 6f;
			var sector = (int)Math.Floor(scaled) % 6;
			var f = scaled - (float)Math.Floor(scaled);
			var p = v * (1f - s);
			var q = v * (1f - s * f);
			var t = v * (1f - s * (1f - f));
			switch (sector)
			{
				case 0: return new Color(v, t, p);
				case 1: return new Color(q, v, p);
				case 2: return new Color(p, v, t);
				case 3: return new Color(p, q, v);
				case 4: return new Color(t, p, v);
				default: return new Color(v, p, q);
			}
		}
	}

	/// <summary>A colour key of a gradient.</summary>
	public struct GradientColorKey
	{
		public Color color;
		public float time;

		public GradientColorKey(Color color, float time) => (this.color, this.time) = (color, time);
	}

	/// <summary>An alpha key of a gradient.</summary>
	public struct GradientAlphaKey
	{
		public float alpha, time;

		public GradientAlphaKey(float alpha, float time) => (this.alpha, this.time) = (alpha, time);
	}

	/// <summary>Colours along 0..1, blended linearly between keys; held flat beyond the end keys.</summary>
	public class Gradient
	{
		private GradientColorKey[] m_colorKeys = { new GradientColorKey(new Color(1f, 1f, 1f), 0f) };
		private GradientAlphaKey[] m_alphaKeys = { new GradientAlphaKey(1f, 0f) };

		public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
		{
			m_colorKeys = colorKeys.OrderBy(k => k.time).ToArray();
			m_alphaKeys = alphaKeys.OrderBy(k => k.time).ToArray();
		}

		public Color Evaluate(float time)
		{
			var r = Sample(m_colorKeys, k => k.time, k => k.color.r, time);
			var g = Sample(m_colorKeys, k => k.time, k => k.color.g, time);
			var b = Sample(m_colorKeys, k => k.time, k => k.color.b, time);
			var a = Sample(m_alphaKeys, k => k.time, k => k.alpha, time);
			return new Color(r, g, b, a);
		}

		// One channel: find the two keys around time and blend between them.
		private static float Sample<T>(T[] keys, Func<T, float> timeOf, Func<T, float> valueOf, float time)
		{
			if (time <= timeOf(keys[0]))
				return valueOf(keys[0]);
			for (var i = 1; i < keys.Length; i++)
			{
				if (time > timeOf(keys[i]))
					continue;
				var t0 = timeOf(keys[i - 1]);
				var t = (time - t0) / (timeOf(keys[i]) - t0);
				return valueOf(keys[i - 1]) + (valueOf(keys[i]) - valueOf(keys[i - 1])) * t;
			}
			return valueOf(keys[keys.Length - 1]);
		}
	}
}
