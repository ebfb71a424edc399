// Serves the example's content (stubs/content) on 127.0.0.1, changed as asked, and starts the app.
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public sealed class Content : IDisposable {
	readonly HttpListener listener = new();
	public readonly Dictionary<string, byte[]> files = new();
	public int bundleRequests;
	static readonly string content = Path.Combine(AppContext.BaseDirectory, "../../../../stubs/content");
	public readonly string url;
	public bool silent;
	public string folder;

	public Content() {
		// Binding to port 0 makes the system pick a free port. The probe is then stopped so the
		// HttpListener can take that port.
		TcpListener probe = new(IPAddress.Loopback, 0);
		probe.Start();
		url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		listener.Prefixes.Add(url + "/");
		listener.Start();
		Task.Run(Serve);
		foreach (string file in Directory.GetFiles(content, "*", SearchOption.AllDirectories))
			files[file.Substring(content.Length)] = File.ReadAllBytes(file);
		Publish(1);
	}

	public void Publish(int jsonVersion, int houseVersion = 1, string moreVideos = "") {
		string json = File.ReadAllText(content + "/JsonInfo.json");
		// Points the published URLs at this server and sets the JSON and house bundle versions.
		// Every "]}" gets moreVideos inserted before it. For example, Publish(2, 3) gives
		// "JsonVersion": 2 and house version 3.
		files["/JsonInfo.json"] = Encoding.UTF8.GetBytes(json.Replace("http://127.0.0.1:8000", url).Replace("\"JsonVersion\": 1", "\"JsonVersion\": " + jsonVersion)
			.Replace("house\", \"version\": 1", "house\", \"version\": " + houseVersion).Replace("]}", moreVideos + "]}"));
	}

	async Task Serve() {
		while (listener.IsListening) {
			HttpListenerContext context = await listener.GetContextAsync();
			string path = context.Request.Url.AbsolutePath;
			// Counted even while silent, so tests can see that a bundle was asked for.
			if (path.StartsWith("/bundles/"))
				Interlocked.Increment(ref bundleRequests);
			// While silent, requests are accepted but never answered, so the app's download stays
			// pending.
			if (!silent) {
				context.Response.StatusCode = files.ContainsKey(path) ? 200 : 404;
				context.Response.OutputStream.Write(files.ContainsKey(path) ? files[path] : new byte[0]);
				context.Response.Close();
			}
		}
	}

	// A new data folder unless it starts again; then the offer's button.
	public void Start(string button = null, bool again = false) {
		// With again set, the previous folder is kept, and its PlayerPrefs and cached bundles with
		// it.
		Application.persistentDataPath = folder = again ? folder : Directory.CreateTempSubdirectory().FullName;
		Scenes.Start(url + "/JsonInfo.json");
		if (button != null) {
			Assert.True(RunUntil(() => Visible("DownloadButton")));
			Scenes.Run("press " + button);
			Assert.True(RunUntil(StartSceneLoaded));
		}
	}

	public static bool StartSceneLoaded() => SceneManager.GetSceneByName(Scenes.ARMain).isLoaded;

	public static bool RunUntil(Func<bool> condition, float seconds = 10) {
		// Runs at most seconds / frameTime frames (320 for 10 s), each of which sleeps out its
		// 1/32 s. The condition is checked once more at the end.
		for (float time = 0; time < seconds && !condition(); time += Engine.frameTime)
			Engine.Frame();
		return condition();
	}

	public static bool Visible(string name) => Scenes.panels.Exists(p => p.name == name && p.activeInHierarchy);

	public void Dispose() => listener.Close();
}
