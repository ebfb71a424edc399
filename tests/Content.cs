// Serves the tests' content on 127.0.0.1 and starts the example's scenes against it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class Content : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    public readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
    public readonly List<string> requests = new List<string>();
    public readonly string url;
    public bool silent;
    public string folder;

    /// <summary>
    /// Bundles house (scene House, 2 MB) and garden (scene Garden, 1.5 MB), the four videos (0.5 MB
    /// each), and a JsonInfo.json of version 1.
    /// </summary>
    public Content(int filmMilliseconds = 7000)
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add(url + "/");
        listener.Start();
        Task.Run(Serve);
        files["/bundles/house"] = Encoding.UTF8.GetBytes("House\n");
        files["/bundles/garden"] = Encoding.UTF8.GetBytes("Garden\n");
        files["/videos/film.mp4"] = Mp4(filmMilliseconds);
        files["/videos/tour.mp4"] = Mp4(1000);
        files["/videos/panorama.mp4"] = Mp4(2000);
        files["/videos/poster.mp4"] = Mp4(2000);
        Publish(1);
    }

    public void Publish(int jsonVersion, int houseVersion = 1, string moreVideos = "")
    {
        string videos = string.Join(", ", new[] { "film", "tour", "panorama", "poster" }.Select(v => Video("/videos/" + v + ".mp4")));
        files["/JsonInfo.json"] = Encoding.UTF8.GetBytes("{\"JsonVersion\": " + jsonVersion + ", \"AssetBundles\": ["
            + "{\"url_Android\": \"" + url + "/bundles/house\", \"version\": " + houseVersion + ", \"size_Android\": 2},"
            + "{\"url_Android\": \"" + url + "/bundles/garden\", \"version\": 1, \"size_Android\": 1.5}],"
            + "\"Videos\": [" + videos + moreVideos + "]}");
    }

    public string Video(string path)
    {
        return "{\"url\": \"" + url + path + "\", \"version\": 1, \"size\": 0.5}";
    }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context = await listener.GetContextAsync();
            lock (requests)
                requests.Add(context.Request.Url.AbsolutePath);
            if (silent)
                continue;
            byte[] body;
            context.Response.StatusCode = files.TryGetValue(context.Request.Url.AbsolutePath, out body) ? 200 : 404;
            body = body ?? Encoding.UTF8.GetBytes("not found");
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    public int Requests(string prefix)
    {
        lock (requests)
            return requests.Count(r => r.StartsWith(prefix));
    }

    /// <summary>
    /// Starts the app, with a new data folder unless it is a second start.
    /// </summary>
    public void Start(bool again = false)
    {
        folder = again ? folder : Directory.CreateTempSubdirectory().FullName;
        Application.persistentDataPath = folder;
        Scenes.Start(url + "/JsonInfo.json");
    }

    /// <summary>
    /// Starts, downloads everything and waits for the start scene.
    /// </summary>
    public void StartDownloaded()
    {
        Start();
        Assert.True(RunUntil(() => Visible("DownloadButton")));
        Commands.Run("press download");
        Assert.True(RunUntil(() => SceneManager.GetSceneByName(Scenes.ARMain).isLoaded));
    }

    /// <summary>
    /// Starts with nothing downloaded and skips the offer.
    /// </summary>
    public void StartSkipped()
    {
        Start();
        Assert.True(RunUntil(() => Visible("SkipButton")));
        Commands.Run("press skip");
        Assert.True(RunUntil(() => SceneManager.GetSceneByName(Scenes.ARMain).isLoaded));
    }

    public static bool RunUntil(Func<bool> condition, float seconds = 10)
    {
        for (float time = 0; time < seconds; time += Engine.frameTime)
        {
            if (condition())
                return true;
            Engine.Frame();
        }
        return condition();
    }

    public static bool Visible(string name)
    {
        return Scenes.panels.Exists(p => p.name == name && p.activeInHierarchy);
    }

    public static byte[] Mp4(int milliseconds)
    {
        byte[] mvhd = new byte[12].Concat(Number(1000)).Concat(Number(milliseconds)).Concat(new byte[80]).ToArray();
        return Box("ftyp", Encoding.ASCII.GetBytes("isom").Concat(Number(0)).ToArray()).Concat(Box("moov", Box("mvhd", mvhd))).ToArray();
    }

    static byte[] Box(string type, byte[] body)
    {
        return Number(8 + body.Length).Concat(Encoding.ASCII.GetBytes(type)).Concat(body).ToArray();
    }

    static byte[] Number(int value)
    {
        return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
    }

    public void Dispose()
    {
        listener.Close();
    }
}
