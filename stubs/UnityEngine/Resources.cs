// Stands in for Unity's assets: Resources.Load reads files under the output's Resources/ folder;
// audio is not played, AudioSource records what it was asked to play.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
	public class TextAsset : Object
	{
		public byte[] bytes { get; internal set; }
		public string text => Encoding.UTF8.GetString(bytes);
	}

	public class AudioClip : Object { }

	public class AudioSource : Behaviour
	{
		public readonly List<AudioClip> played = new List<AudioClip>();
		public void PlayOneShot(AudioClip clip, float volumeScale) => played.Add(clip);
	}

	public static class Resources
	{
		internal static readonly Dictionary<(string, Type), Object> cache = new Dictionary<(string, Type), Object>();

		public static T Load<T>(string path) where T : Object
		{
			if (cache.TryGetValue((path, typeof(T)), out Object o)) return (T)o;
			T r = (typeof(T) == typeof(ComputeShader) ? new ComputeShader() : FromFile(path, typeof(T))) as T;
			if (r == null) return null;
			r.name = Path.GetFileName(path);
			return (T)(cache[(path, typeof(T))] = r);
		}

		// The file Resources/<path>.<any extension>; images give their PNG size.
		static Object FromFile(string path, Type t)
		{
			string dir = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path) ?? "");
			string file = Directory.Exists(dir) ? Directory.GetFiles(dir, Path.GetFileName(path) + ".*").FirstOrDefault(f => !f.EndsWith(".meta")) : null;
			if (file == null) return null;
			byte[] b = File.ReadAllBytes(file);
			if (t == typeof(TextAsset)) return new TextAsset { bytes = b };
			if (t == typeof(AudioClip)) return new AudioClip();
			bool png = b.Length >= 24 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G';
			Texture2D tex = png ? new Texture2D(BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(20))) : new Texture2D(0, 0);
			tex.name = Path.GetFileName(path);
			if (t == typeof(Sprite)) return new Sprite { texture = tex };
			return t == typeof(Texture) || t == typeof(Texture2D) ? tex : null;
		}
	}
}

// Namespaces that the game's files import without using a member of them.
namespace UnityEngine.Assertions { public static class Assert { } }
namespace UnityEngine.Profiling { public static class Profiler { } }
namespace UnityEngine.Splines { public class Spline { } }
namespace UnityEngine.U2D { public class SpriteAtlas { } }
