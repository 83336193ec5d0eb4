// Stand-in for the Unity engine (a host program, not served here): only the members that ModBlame
// calls. Debug prints to the console; ImageConversion reads a PNG's size and no pixels.
using System;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
	public class Object
	{
		public string name { get; set; }
	}

	/// <summary>
	/// Not inlined, so that a detour on any of these methods sees every call.
	/// </summary>
	public static class Debug
	{
		[MethodImpl(MethodImplOptions.NoInlining)] public static void Log(object message) => Console.WriteLine(message);
		[MethodImpl(MethodImplOptions.NoInlining)] public static void Log(object message, Object context) => Console.WriteLine(message);
		[MethodImpl(MethodImplOptions.NoInlining)] public static void LogWarning(object message) => Console.WriteLine(message);
		[MethodImpl(MethodImplOptions.NoInlining)] public static void LogWarning(object message, Object context) => Console.WriteLine(message);
		[MethodImpl(MethodImplOptions.NoInlining)] public static void LogError(object message) => Console.WriteLine(message);
		[MethodImpl(MethodImplOptions.NoInlining)] public static void LogError(object message, Object context) => Console.WriteLine(message);
		[MethodImpl(MethodImplOptions.NoInlining)] public static void LogFormat(string format, params object[] args) => Console.WriteLine(format, args);
		[MethodImpl(MethodImplOptions.NoInlining)] public static void LogFormat(Object context, string format, params object[] args) => Console.WriteLine(format, args);
		[MethodImpl(MethodImplOptions.NoInlining)] public static void LogWarningFormat(string format, params object[] args) => Console.WriteLine(format, args);
		[MethodImpl(MethodImplOptions.NoInlining)] public static void LogWarningFormat(Object context, string format, params object[] args) => Console.WriteLine(format, args);
		[MethodImpl(MethodImplOptions.NoInlining)] public static void LogErrorFormat(string format, params object[] args) => Console.WriteLine(format, args);
		[MethodImpl(MethodImplOptions.NoInlining)] public static void LogErrorFormat(Object context, string format, params object[] args) => Console.WriteLine(format, args);
	}

	public class Texture2D(int width, int height) : Object
	{
		public int width { get; internal set; } = width;
		public int height { get; internal set; } = height;
	}

	public static class ImageConversion
	{
		private static readonly byte[] pngSignature = [137, 80, 78, 71, 13, 10, 26, 10];

		/// <summary>
		/// Resizes the texture to the PNG's IHDR size; false for bytes that are no PNG.
		/// </summary>
		public static bool LoadImage(Texture2D tex, byte[] data)
		{
			if (data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(pngSignature))
			{
				return false;
			}
			tex.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
			tex.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
			return true;
		}
	}

	public class Sprite : Object
	{
		public Rect rect { get; private set; }

		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { rect = rect };
	}

	public struct Rect(float x, float y, float width, float height)
	{
		public float x = x, y = y, width = width, height = height;
	}

	public struct Vector2(float x, float y)
	{
		public float x = x, y = y;
	}
}
