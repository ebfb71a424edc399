// The host's part of the example: it names the scenes of the build settings to the engine stand-in
// and makes their objects, with the scripts' inspector fields wired in code as the editor would.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public static class Scenes
{
    public const string Loader = "01 Update";
    public const string ARMain = "03 AR_Main";

    /// <summary>
    /// The objects that the screen command lists when they are visible.
    /// </summary>
    public static readonly List<GameObject> panels = new List<GameObject>();
    public static readonly List<(string name, GameObject button, UnityAction onClick)> buttons = new List<(string, GameObject, UnityAction)>();
    public static readonly Dictionary<string, GameObject> targets = new Dictionary<string, GameObject>();
    public static readonly Dictionary<string, GameObject> contents = new Dictionary<string, GameObject>();
    public static Text status;
    public static Image progressBar;
    public static GameObject progressBarObject;
    public static GameObject linkButton;

    /// <summary>
    /// Starts the app anew against the content server's JSON: the loader scene comes first.
    /// </summary>
    public static void Start(string jsonUrl)
    {
        Engine.Reset();
        panels.Clear();
        buttons.Clear();
        targets.Clear();
        contents.Clear();
        Engine.AddScene(Loader, () => MakeLoader(jsonUrl));
        Engine.AddScene(ARMain, MakeARMain);
        Engine.makeBundleScene = MakeBundleScene;
        Engine.Start();
    }

    static GameObject Make(string name, GameObject parent, bool active)
    {
        GameObject gameObject = new GameObject(name);
        if (parent != null)
            gameObject.transform.SetParent(parent.transform);
        gameObject.SetActive(active);
        panels.Add(gameObject);
        return gameObject;
    }

    static void MakeLoader(string jsonUrl)
    {
        GameObject canvas = new GameObject("Canvas");
        status = Make("Status", canvas, true).AddComponent<Text>();
        progressBarObject = Make("ProgressBar", canvas, false);
        progressBar = progressBarObject.AddComponent<Image>();

        UpdateHandler updateHandler = new GameObject("UpdateHandler").AddComponent<UpdateHandler>();
        updateHandler.URL_JsonInfo = jsonUrl;
        updateHandler.startScene = ARMain;
        updateHandler.status = status;
        updateHandler.loadingScreen = Make("LoadingScreen", canvas, false);
        updateHandler.progressBarObject = progressBarObject;
        updateHandler.progressBar = progressBar;
        updateHandler.UpdateButtons = Make("UpdateButtons", canvas, false);
        buttons.Add(("download", Make("DownloadButton", updateHandler.UpdateButtons, true), updateHandler.DownloadNewData));
        buttons.Add(("skip", Make("SkipButton", updateHandler.UpdateButtons, true), updateHandler.SkipDownload));
    }

    static void MakeARMain()
    {
        GameObject canvas = new GameObject("Canvas");
        GameObject menu = Make("Menu", canvas, true);
        linkButton = Make("LinkButton", menu, true);

        new GameObject("GoogleTracker").AddComponent<GoogleTracker>();
        new GameObject("SceneHandler").AddComponent<SceneHandler>();
        new GameObject("LoadSceneHandler").AddComponent<LoadSceneHandler>().loadingProgress = Make("LoadingProgress", canvas, false);

        // The VideoHandler's Update comes before the players' Updates in each frame.
        VideoHandler videoHandler = new GameObject("VideoHandler").AddComponent<VideoHandler>();
        videoHandler.FullscreenVideoPlayerGameObject = Make("FullscreenVideo", null, false);
        videoHandler.FullscreenVideoPlayerGameObject.AddComponent<Renderer>();
        videoHandler.FullscreenVideoPlayer = Player(videoHandler.FullscreenVideoPlayerGameObject);
        videoHandler.objectsToHide = new GameObject[] { menu };
        videoHandler.VideoPlayerMarker = Make("VideoPlayerMarker", canvas, true);
        videoHandler.videoControls = Make("VideoControls", canvas, false);
        videoHandler.playButton = Make("PlayButton", videoHandler.videoControls, false);
        videoHandler.pauseButton = Make("PauseButton", videoHandler.videoControls, true);
        videoHandler.timeSlider = Make("TimeSlider", videoHandler.videoControls, true).AddComponent<Slider>();
        videoHandler.timeSlider.gameObject.AddComponent<TimeSliderEvent>();
        videoHandler.durationTimeText = Make("DurationTime", videoHandler.videoControls, true).AddComponent<Text>();
        videoHandler.currentTimeText = Make("CurrentTime", videoHandler.videoControls, true).AddComponent<Text>();
        buttons.Add(("playpause", videoHandler.playButton, videoHandler.pauseUnPauseVideo));
        buttons.Add(("playpause", videoHandler.pauseButton, videoHandler.pauseUnPauseVideo));
        buttons.Add(("close", Make("CloseButton", videoHandler.videoControls, true), videoHandler.closeVideoPlayer));

        GameObject camera = new GameObject("ARCamera");
        SceneTarget(camera, canvas, "house", "House", LoadSceneTrackable.HideType.SetRendererInactiv, false);
        SceneTarget(camera, canvas, "garden", "Garden", LoadSceneTrackable.HideType.SetGameObjectInactiv, true);
        VideoTarget(camera, canvas, "film", VideoTrackable.VideoPlayerType.Fullscreen, VideoTrackable.EndType.Close).ActivateObjectsOnTracking = new GameObject[] { Make("FilmInfo", canvas, false) };
        VideoTarget(camera, canvas, "tour", VideoTrackable.VideoPlayerType.Fullscreen, VideoTrackable.EndType.CloseAndSetActive).ActivateObjects = new GameObject[] { Make("TourEnd", canvas, false) };
        VideoTrackable panorama = VideoTarget(camera, canvas, "panorama", VideoTrackable.VideoPlayerType.Panorama, VideoTrackable.EndType.Replay);
        panorama.videoMaterial = Make("PanoramaSphere", camera, false);
        panorama.videoMaterial.AddComponent<Renderer>();
        panorama.videoPlayer = Player(Make("PanoramaPlayer", camera, false));
        VideoTrackable poster = VideoTarget(camera, canvas, "poster", VideoTrackable.VideoPlayerType.Marker, VideoTrackable.EndType.Stop);
        poster.videoMaterial = Make("PosterScreen", targets["poster"], false);
        poster.videoMaterial.AddComponent<Renderer>();
        poster.videoPlayer = Player(Make("PosterPlayer", targets["poster"], false));
    }

    static MediaPlayerCtrl Player(GameObject gameObject)
    {
        MediaPlayerCtrl player = gameObject.AddComponent<MediaPlayerCtrl>();
        player.m_TargetMaterial = new GameObject[] { gameObject };
        return player;
    }

    /// <summary>
    /// An image target with the renderer that the camera turns on while it sees the image, and a
    /// child for its trackable script. Each target has its own MarkerUpdater, since every trackable
    /// that doesn't see its image hides its updater's download information in each frame.
    /// </summary>
    static GameObject Target(GameObject camera, GameObject canvas, string name)
    {
        GameObject target = new GameObject("ImageTarget " + name);
        target.transform.SetParent(camera.transform);
        target.AddComponent<Renderer>().enabled = false;
        targets[name] = target;
        GameObject holder = new GameObject(name);
        holder.transform.SetParent(target.transform);
        holder.AddComponent<MarkerUpdater>().downloadInformation = Make("DownloadInformation " + name, canvas, false);
        return holder;
    }

    static void SceneTarget(GameObject camera, GameObject canvas, string name, string scene, LoadSceneTrackable.HideType hideType, bool showLoadingProgress)
    {
        GameObject holder = Target(camera, canvas, name);
        LoadSceneTrackable trackable = holder.AddComponent<LoadSceneTrackable>();
        trackable.scene = scene;
        trackable.hideType = hideType;
        trackable.showLoadingProgress = showLoadingProgress;
        trackable.Trackables = new Renderer[] { targets[name].GetComponent<Renderer>() };
        trackable.markerUpdater = holder.GetComponent<MarkerUpdater>();
    }

    static VideoTrackable VideoTarget(GameObject camera, GameObject canvas, string name, VideoTrackable.VideoPlayerType type, VideoTrackable.EndType endType)
    {
        GameObject holder = Target(camera, canvas, name);
        VideoTrackable trackable = holder.AddComponent<VideoTrackable>();
        trackable.filename = name + ".mp4";
        trackable.videoPlayerType = type;
        trackable.endTyp = endType;
        trackable.Trackables = new Renderer[] { targets[name].GetComponent<Renderer>() };
        trackable.markerUpdater = holder.GetComponent<MarkerUpdater>();
        trackable.ActivateObjectsOnTracking = new GameObject[0];
        trackable.ActivateObjects = new GameObject[0];
        return trackable;
    }

    /// <summary>
    /// A scene of a bundle: one root object with a Renderer and a Collider.
    /// </summary>
    static void MakeBundleScene(string scene)
    {
        GameObject content = new GameObject(scene);
        content.AddComponent<Renderer>();
        content.AddComponent<Collider>();
        contents[scene] = content;
    }
}
