// The example: makes the scenes, wired as the editor would, and runs one typed command a frame.
using System.Globalization;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

// Both a JSON URL and a data folder are required; with fewer arguments it prints usage and exits
// with code 1.
if (args.Length < 2) {
	Console.WriteLine("usage: dotnet run --project example -- JSON_URL DATA_FOLDER");
	return 1;
}
// Sets the invariant culture so that float.Parse of typed numbers such as "0.5" and the printed
// numbers do not depend on the machine's locale.
CultureInfo.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
// Must be set before Scenes.Start, because PlayerPrefs and the WWW cache build their file paths
// from persistentDataPath.
Application.persistentDataPath = Directory.CreateDirectory(args[1]).FullName;
Scenes.Start(args[0]);
Console.WriteLine(Scenes.Usage);
string line;
// Reads until input ends (ReadLine gives null); each line is one command, and Run then advances
// one frame.
while ((line = Console.ReadLine()) != null)
	Scenes.Run(line);
return 0;

public static class Scenes {
	public const string ARMain = "03 AR_Main";
	public const string Usage = "commands: wait SECONDS, see/lose TARGET, tap X Y, press download/skip/close/playpause, drag FRACTION, open URL, screen";
	/// <summary>
	/// Every object made through Make, in creation order. Describe lists the visible ones, and the
	/// tests look them up by name.
	/// </summary>
	public static readonly List<GameObject> panels = new();
	/// <summary>
	/// Entries are (command word, button object, action). Two entries can share a name, as
	/// "playpause" does; Run takes the first whose object is visible.
	/// </summary>
	static readonly List<(string name, GameObject button, UnityAction onClick)> buttons = new();
	/// <summary>
	/// targets maps a short name such as "house" to its image target object; contents maps a bundle
	/// scene's name to the root object MakeBundleScene made for it.
	/// </summary>
	public static readonly Dictionary<string, GameObject> targets = new(), contents = new();
	public static Text status;
	public static Image progressBar;

	public static void Start(string jsonUrl) {
		// Engine.Reset drops all objects, so panels and buttons are cleared too; otherwise they
		// would keep objects from an earlier start.
		Engine.Reset();
		panels.Clear();
		buttons.Clear();
		// Engine.Start loads the first scene added, so the loader scene has to be added before the
		// AR scene.
		Engine.AddScene("01 Update", () => MakeLoader(jsonUrl));
		Engine.AddScene(ARMain, MakeARMain);
		// Scenes not added here, such as those named in a downloaded bundle, are built by
		// MakeBundleScene when loaded.
		Engine.makeBundleScene = MakeBundleScene;
		Engine.Start();
	}

	/// <summary>
	/// With a null parent the object stays a root of the scene being made. Objects made inactive
	/// stay hidden until code activates them.
	/// </summary>
	static GameObject Make(string name, GameObject parent, bool active = true) {
		GameObject gameObject = new(name);
		gameObject.transform.SetParent(parent?.transform);
		gameObject.SetActive(active);
		panels.Add(gameObject);
		return gameObject;
	}

	static void MakeLoader(string jsonUrl) {
		GameObject canvas = new("Canvas");
		UpdateHandler updateHandler = new GameObject("UpdateHandler").AddComponent<UpdateHandler>();
		updateHandler.URL_JsonInfo = jsonUrl;
		updateHandler.startScene = ARMain;
		// The status text and progress bar are also kept in static fields, so that Describe can
		// report them.
		updateHandler.status = status = Make("Status", canvas).AddComponent<Text>();
		updateHandler.loadingScreen = Make("LoadingScreen", canvas, false);
		updateHandler.progressBarObject = Make("ProgressBar", canvas, false);
		updateHandler.progressBar = progressBar = updateHandler.progressBarObject.AddComponent<Image>();
		updateHandler.UpdateButtons = Make("UpdateButtons", canvas, false);
		// A "press" command calls these UpdateHandler methods directly; there is no click event in
		// between.
		buttons.Add(("download", Make("DownloadButton", updateHandler.UpdateButtons), updateHandler.DownloadNewData));
		buttons.Add(("skip", Make("SkipButton", updateHandler.UpdateButtons), updateHandler.SkipDownload));
	}

	static void MakeARMain() {
		GameObject canvas = new("Canvas");
		GameObject menu = Make("Menu", canvas);
		// This entry is only looked up by "open", which then calls SceneHandler.openURL instead of
		// the entry's action.
		buttons.Add(("link", Make("LinkButton", menu), null));
		new GameObject("GoogleTracker").AddComponent<GoogleTracker>();
		new GameObject("SceneHandler").AddComponent<SceneHandler>();
		new GameObject("LoadSceneHandler").AddComponent<LoadSceneHandler>().loadingProgress = Make("LoadingProgress", canvas, false);

		// Made before the players, so that its Update comes first in each frame.
		VideoHandler videoHandler = new GameObject("VideoHandler").AddComponent<VideoHandler>();
		GameObject fullscreen = videoHandler.FullscreenVideoPlayerGameObject = Make("FullscreenVideo", null, false);
		fullscreen.AddComponent<Renderer>();
		videoHandler.FullscreenVideoPlayer = fullscreen.AddComponent<MediaPlayerCtrl>();
		videoHandler.FullscreenVideoPlayer.m_TargetMaterial = new GameObject[] { fullscreen };
		videoHandler.objectsToHide = new GameObject[] { menu };
		videoHandler.VideoPlayerMarker = Make("VideoPlayerMarker", canvas);
		GameObject controls = videoHandler.videoControls = Make("VideoControls", canvas, false);
		videoHandler.playButton = Make("PlayButton", controls, false);
		videoHandler.pauseButton = Make("PauseButton", controls);
		videoHandler.timeSlider = Make("TimeSlider", controls).AddComponent<Slider>();
		videoHandler.timeSlider.gameObject.AddComponent<TimeSliderEvent>();
		videoHandler.durationTimeText = Make("DurationTime", controls).AddComponent<Text>();
		videoHandler.currentTimeText = Make("CurrentTime", controls).AddComponent<Text>();
		// The play button starts inactive and the pause button active. Both entries share
		// "playpause", so Run presses whichever of the two is visible.
		buttons.Add(("playpause", videoHandler.playButton, videoHandler.pauseUnPauseVideo));
		buttons.Add(("playpause", videoHandler.pauseButton, videoHandler.pauseUnPauseVideo));
		buttons.Add(("close", Make("CloseButton", controls), videoHandler.closeVideoPlayer));

		GameObject camera = new("ARCamera");
		// For example, "house" loads scene "House" and hides it by turning its renderer off.
		// "garden" loads "Garden", deactivates its object instead, and shows loading progress.
		foreach (string name in new[] { "house", "garden" }) {
			LoadSceneTrackable trackable = Target(camera, canvas, name).AddComponent<LoadSceneTrackable>();
			trackable.scene = name == "house" ? "House" : "Garden";
			trackable.hideType = name == "house" ? LoadSceneTrackable.HideType.SetRendererInactiv : LoadSceneTrackable.HideType.SetGameObjectInactiv;
			trackable.showLoadingProgress = name == "garden";
			// The image target's renderer is the one that "see" and "lose" switch on and off.
			trackable.Trackables = new Renderer[] { targets[name].GetComponent<Renderer>() };
			trackable.markerUpdater = trackable.GetComponent<MarkerUpdater>();
		}
		// Four video targets, one per end type. "film" shows FilmInfo while it is tracked, "tour"
		// activates TourEnd when it ends, "panorama" replays, and "poster" stops.
		VideoTarget(camera, canvas, "film", VideoTrackable.EndType.Close).ActivateObjectsOnTracking = new GameObject[] { Make("FilmInfo", canvas, false) };
		VideoTarget(camera, canvas, "tour", VideoTrackable.EndType.CloseAndSetActive).ActivateObjects = new GameObject[] { Make("TourEnd", canvas, false) };
		VideoTarget(camera, canvas, "panorama", VideoTrackable.EndType.Replay, VideoTrackable.VideoPlayerType.Panorama);
		VideoTarget(camera, canvas, "poster", VideoTrackable.EndType.Stop, VideoTrackable.VideoPlayerType.Marker);
	}

	// An image target: the camera turns its renderer on while it sees the image. Each has its own
	// MarkerUpdater: every trackable that doesn't see its image hides its updater's information.
	static GameObject Target(GameObject camera, GameObject canvas, string name) {
		// Stored in targets before returning, because callers read targets[name] for its renderer.
		GameObject target = targets[name] = new GameObject("ImageTarget " + name);
		target.transform.SetParent(camera.transform);
		// The renderer starts disabled, so every target begins unseen until a "see" command.
		target.AddComponent<Renderer>().enabled = false;
		GameObject holder = new(name);
		holder.transform.SetParent(target.transform);
		// Each target gets its own inactive DownloadInformation panel, made through Make so that
		// Describe and the tests can see it.
		holder.AddComponent<MarkerUpdater>().downloadInformation = Make("DownloadInformation " + name, canvas, false);
		return holder;
	}

	/// <summary>
	/// The two object arrays default to empty, and callers may replace them. Non-fullscreen players
	/// get their own screen and player: Marker ones go under the image target, and Panorama ones go
	/// under the camera.
	/// </summary>
	static VideoTrackable VideoTarget(GameObject camera, GameObject canvas, string name, VideoTrackable.EndType endType, VideoTrackable.VideoPlayerType type = VideoTrackable.VideoPlayerType.Fullscreen) {
		VideoTrackable trackable = Target(camera, canvas, name).AddComponent<VideoTrackable>();
		trackable.filename = name + ".mp4";
		trackable.videoPlayerType = type;
		trackable.endTyp = endType;
		trackable.Trackables = new Renderer[] { targets[name].GetComponent<Renderer>() };
		trackable.markerUpdater = trackable.GetComponent<MarkerUpdater>();
		trackable.ActivateObjectsOnTracking = trackable.ActivateObjects = new GameObject[0];
		if (type != VideoTrackable.VideoPlayerType.Fullscreen) {
			GameObject parent = type == VideoTrackable.VideoPlayerType.Marker ? targets[name] : camera;
			trackable.videoMaterial = Make(name + "Screen", parent, false);
			trackable.videoMaterial.AddComponent<Renderer>();
			trackable.videoPlayer = Make(name + "Player", parent, false).AddComponent<MediaPlayerCtrl>();
			trackable.videoPlayer.m_TargetMaterial = new GameObject[1];
		}
		return trackable;
	}

	/// <summary>
	/// Runs while the scene is being made, so the new root object belongs to that scene. Its
	/// renderer is what Shows checks.
	/// </summary>
	static void MakeBundleScene(string scene) {
		GameObject content = contents[scene] = new GameObject(scene);
		content.AddComponent<Renderer>();
		content.AddComponent<Collider>();
	}

	public static bool Visible(GameObject gameObject) => gameObject != null && gameObject.activeInHierarchy;

	/// <summary>
	/// Content can be active with its renderer off; this is how the SetRendererInactiv hide type
	/// leaves it, and it counts as hidden here.
	/// </summary>
	public static bool Shows(GameObject content) => content.activeInHierarchy && content.GetComponent<Renderer>().enabled;

	public static void Run(string line) {
		// An empty word is appended so that one-word commands still have a words[1]; "screen"
		// becomes ["screen", ""].
		string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Append(string.Empty).ToArray();
		VideoHandler video = VideoHandler.Instance;
		// Chosen before dispatch. "open" takes the link entry, and any other command takes the
		// first visible entry named by its second word. With no match, the default tuple has a
		// null button.
		var button = buttons.FirstOrDefault(b => b.name == (words[0] == "open" ? "link" : words[1]) && Visible(b.button));
		try {
			// "wait 0.5" runs Round(0.5 / (1/32)) = 16 frames, and the Frame at the end of Run
			// adds one more.
			if (words[0] == "wait")
				Engine.Run(float.Parse(words[1]));
			else if ((words[0] == "see" || words[0] == "lose") && targets.ContainsKey(words[1]))
				targets[words[1]].GetComponent<Renderer>().enabled = words[0] == "see";
			else if (words[0] == "tap")
				Engine.Touch(float.Parse(words[1]), float.Parse(words[2]));
			else if ((words[0] == "press" || words[0] == "open") && button.button == null)
				Console.WriteLine("that button is not on the screen");
			else if (words[0] == "press")
				button.onClick();
			else if (words[0] == "open")
				SceneHandler.Instance.openURL(words[1]);
			else if (words[0] == "drag" && Visible(video?.timeSlider.gameObject)) {
				// Pointer down, value change, then pointer up, so TimeSliderEvent sees the change
				// as one drag.
				video.timeSlider.GetComponent<TimeSliderEvent>().OnPointerDown(new PointerEventData());
				video.timeSlider.value = float.Parse(words[1]);
				video.timeSlider.GetComponent<TimeSliderEvent>().OnPointerUp(new PointerEventData());
			} else if (words[0] == "screen")
				Console.WriteLine(Describe(video));
			else
				Console.WriteLine(Usage);
		} catch (FormatException) {
			// A number that doesn't parse only prints usage; the frame below still runs.
			Console.WriteLine(Usage);
		}
		// Every command, including "screen" and unknown ones, advances the engine by exactly one
		// frame.
		Engine.Frame();
	}

	static string Describe(VideoHandler video) {
		List<string> screen = new() { "visible: " + string.Join(", ", panels.Where(Visible).Select(p => p.name)), "orientation: " + UnityEngine.Screen.orientation };
		if (Visible(status.gameObject))
			screen.Add("status: " + status.text);
		if (Visible(progressBar.gameObject))
			screen.Add("progress: " + Math.Round(progressBar.fillAmount * 100) + "%");
		for (int i = 0; i < SceneManager.sceneCount; i++) {
			Scene scene = SceneManager.GetSceneAt(i);
			GameObject content = scene.isLoaded && contents.ContainsKey(scene.name) ? contents[scene.name] : null;
			// For a loaded bundle scene, this names the object two levels above its content, or
			// nothing while the content has no such parent, and says whether Shows finds it shown.
			screen.Add("scene " + scene.name + (scene.isLoaded ? string.Empty : " (loading)") + (content == null ? string.Empty : ", under " + content.transform.parent?.parent?.gameObject.name + (Shows(content) ? ", shown" : ", hidden")));
		}
		// Positions and durations are in milliseconds and are divided by 1000, so 1500 prints as
		// 1.5 s.
		MediaPlayerCtrl player = Visible(video?.gameObject) ? video.getCurrentPlayer() : null;
		if (player != null)
			screen.Add("video " + video.currentVideo + ": " + player.GetCurrentState() + " at " + player.GetSeekPosition() / 1000f + " of " + player.GetDuration() / 1000f + " s");
		if (Visible(video?.videoControls))
			screen.Add("time: " + video.currentTimeText.text + " / " + video.durationTimeText.text);
		return string.Join("\n", screen);
	}
}
