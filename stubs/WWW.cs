// Stand-in for Unity's WWW, Caching and AssetBundle; a bundle here is a text file of scene names.
using System.Text;

namespace UnityEngine {
	public class WWW : IDisposable {
		static readonly HttpClient client = new();
		volatile bool done;
		byte[] data = new byte[0];
		string failure;
		long received, length;
		AssetBundle bundle;
		public WWW(string url) : this(url, null) { }

		WWW(string url, string cacheFile) {
			done = cacheFile != null && File.Exists(cacheFile);
			if (done)
				data = File.ReadAllBytes(cacheFile);
			else
				Task.Run(() => Fetch(url, cacheFile));
		}

		/// <summary>
		/// Cached here as one file per URL and version in a Cache folder under persistentDataPath;
		/// Unity keeps bundles in its own cache.
		/// </summary>
		public static WWW LoadFromCacheOrDownload(string url, int version) {
			string cache = Directory.CreateDirectory(Path.Combine(Application.persistentDataPath, "Cache")).FullName;
			return new WWW(url, Path.Combine(cache, Uri.EscapeDataString(url) + "@" + version));
		}

		async Task Fetch(string url, string cacheFile) {
			try {
				using (HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead)) {
					length = response.Content.Headers.ContentLength ?? 0;
					Stream stream = await response.Content.ReadAsStreamAsync();
					MemoryStream body = new();
					byte[] chunk = new byte[16384];
					int read;
					while ((read = await stream.ReadAsync(chunk, 0, chunk.Length)) > 0) {
						body.Write(chunk, 0, read);
						received += read;
					}
					data = body.ToArray();
					if (!response.IsSuccessStatusCode)
						failure = (int)response.StatusCode + " " + response.ReasonPhrase;
					else if (cacheFile != null)
						File.WriteAllBytes(cacheFile, data);
				}
			}
			catch (Exception e) {
				failure = e.Message;
			}
			done = true;
		}

		public bool isDone => done;
		public string error => done ? failure : null;
		public float progress => done ? 1 : length > 0 ? (float)received / length : 0;
		public byte[] bytes => done ? data : new byte[0];
		public string text => Encoding.UTF8.GetString(bytes);

		// Loads the bundle: its scenes can then be loaded by name.
		public AssetBundle assetBundle => bundle ??= done && failure == null ? new AssetBundle(text) : null;

		// Releases nothing here.
		public void Dispose() { }
	}

	public class AssetBundle {
		internal static readonly HashSet<string> scenes = new();

		internal AssetBundle(string text) {
			scenes.UnionWith(text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
		}
	}

	public static class Caching {
		// The cache is a folder on disk, ready at once.
		public static bool ready => true;
	}
}
