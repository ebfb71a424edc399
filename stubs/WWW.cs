// Stand-in for Unity's WWW, Caching and AssetBundle: a real HTTP GET, a bundle cache folder in the
// data folder, and a bundle file of plain text, one scene name a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWW : IDisposable
    {
        static readonly HttpClient client = new HttpClient();
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        volatile bool done;
        byte[] data = new byte[0];
        string failure;
        long received;
        long length;
        AssetBundle bundle;

        public WWW(string url) : this(url, null) { }

        WWW(string url, string cacheFile)
        {
            if (cacheFile != null && File.Exists(cacheFile))
            {
                data = File.ReadAllBytes(cacheFile);
                done = true;
            }
            else
            {
                Task.Run(() => Fetch(url, cacheFile));
            }
        }

        /// <summary>
        /// Reads the cache when that url at that version is there, else downloads and stores it.
        /// </summary>
        public static WWW LoadFromCacheOrDownload(string url, int version)
        {
            return new WWW(url, Path.Combine(Application.persistentDataPath, "Cache", Uri.EscapeDataString(url) + "@" + version));
        }

        async Task Fetch(string url, string cacheFile)
        {
            try
            {
                using (HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel.Token))
                {
                    length = response.Content.Headers.ContentLength ?? 0;
                    Stream stream = await response.Content.ReadAsStreamAsync(cancel.Token);
                    MemoryStream body = new MemoryStream();
                    byte[] chunk = new byte[16384];
                    int read;
                    while ((read = await stream.ReadAsync(chunk, 0, chunk.Length, cancel.Token)) > 0)
                    {
                        body.Write(chunk, 0, read);
                        received += read;
                    }
                    data = body.ToArray();
                    if (!response.IsSuccessStatusCode)
                    {
                        failure = (int)response.StatusCode + " " + response.ReasonPhrase;
                    }
                    else if (cacheFile != null)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(cacheFile));
                        File.WriteAllBytes(cacheFile, data);
                    }
                }
            }
            catch (Exception e)
            {
                failure = e.Message;
            }
            done = true;
        }

        public bool isDone { get { return done; } }
        public string error { get { return done ? failure : null; } }
        public float progress { get { return done ? 1 : length > 0 ? (float)received / length : 0; } }
        public byte[] bytes { get { return done ? data : new byte[0]; } }
        public string text { get { return Encoding.UTF8.GetString(bytes); } }

        /// <summary>
        /// Loads the bundle: its scenes can then be loaded by name.
        /// </summary>
        public AssetBundle assetBundle
        {
            get
            {
                if (bundle == null && done && failure == null)
                    bundle = new AssetBundle(text);
                return bundle;
            }
        }

        public void Dispose()
        {
            cancel.Cancel();
        }
    }

    public class AssetBundle
    {
        internal static readonly HashSet<string> scenes = new HashSet<string>();

        internal AssetBundle(string text)
        {
            foreach (string line in text.Split('\n'))
            {
                if (line.Trim() != string.Empty)
                    scenes.Add(line.Trim());
            }
        }
    }

    public static class Caching
    {
        /// <summary>
        /// The cache is a folder on disk, ready at once.
        /// </summary>
        public static bool ready { get { return true; } }
    }
}
