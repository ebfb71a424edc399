/*
 * Plays videos stored under persistentDataPath, either on the fullscreen player or on a
 * caller-supplied player and material, and records which one is CurrentPlayer. The flags
 * videoIsLoading, videoIsClosing, Wait, paused and videoEnded gate every new play and pause
 * request. Update detects the END state and applies the EndType chosen by the play call: close,
 * close and activate objects, replay, or stop. Closing starts a 2-second Wait before the next play
 * is accepted. The same Update also drives the on-screen controls, keeps objectsToHide matched to
 * whether a video is active, and reports play and stop events to GoogleTracker.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.IO;
using UnityEngine.UI;

public class VideoHandler : MonoBehaviour
{
    public MediaPlayerCtrl FullscreenVideoPlayer;

    public GameObject VideoPlayerMarker;
    public GameObject FullscreenVideoPlayerGameObject;
    public GameObject[] objectsToHide;
    public GameObject videoControls;
    public GameObject playButton;
    public GameObject pauseButton;
    public bool showControls = true;
    /// <summary>
    /// The controls auto-hide countdown in seconds; CurrentShowControlsTime is reset to
    /// showControlsTime on each tap or unpause.
    /// </summary>
    float showControlsTime = 5;
    float CurrentShowControlsTime = 5;
    public Slider timeSlider;
    public bool sliderSelected;
    public Text durationTimeText;
    public Text currentTimeText;

    bool videoIsLoading = false;
    bool videoIsClosing = false;
    bool videoEnded = false;
    bool seekTo = false;
    bool replaying = false;

    /// <summary>
    /// A cooldown set by closeVideo: while Wait is true, play, pause and unpause requests are
    /// ignored, until Update has counted more than waitTime seconds.
    /// </summary>
    bool Wait = false;
    float waitTime = 2;
    float currentWaitTime = 0;

    bool paused = false;

    MediaPlayerCtrl CustomMaterialPlayer;
    GameObject CustomMaterialPlayerGameobject;
    MediaPlayerCtrl CurrentPlayer;
    /// <summary>
    /// Copied from the most recent accepted play call and read by handleVideoEnd.
    /// </summary>
    VideoTrackable.EndType videoEndtype;

    /// <summary>
    /// While false, a play call needs the video file to exist on disk.
    /// </summary>
    bool TestEditor = false;


    /// <summary>
    /// The folder prefix, set in Awake, that both play methods put before the relative path they
    /// receive.
    /// </summary>
    string videoPath = string.Empty;

    public string currentVideo = string.Empty;

    public static VideoHandler Instance;

    /// <summary>
    /// The objects that CloseAndSetActive activates after the video ends; they come from the last
    /// accepted play call.
    /// </summary>
    GameObject[] ActivateObjects;

    /// <summary>
    /// True only for material playback started with isMarker; it turns off the on-screen controls.
    /// </summary>
    public bool isPlayingOnMarker = false;

    void Awake()
    {
        Instance = this;
        videoPath = Application.persistentDataPath + "/";
    }

    // Update is called once per frame
    void Update()
    {

        handleVideoControls();
        handleVideoEnd();

        if (Wait)
        {
            currentWaitTime += Time.deltaTime;
            // With waitTime 2, Wait clears on the first frame after more than 2 seconds have been
            // counted.
            if (currentWaitTime > waitTime)
            {
                Wait = false;
                currentWaitTime = 0;
            }
        }

        // objectsToHide is set on every frame, so objects in it cannot stay active from elsewhere
        // while a video plays.
        if (videoIsActiv())
        {
            for (int i = 0; i < objectsToHide.Length; i++)
            {
                objectsToHide[i].SetActive(false);
            }
        }
        else
        {
            for (int i = 0; i < objectsToHide.Length; i++)
            {
                objectsToHide[i].SetActive(true);
            }
        }

    }

    public bool videoIsActiv()
    {
        if (FullscreenVideoPlayerGameObject.activeInHierarchy)
            return true;
        if (CustomMaterialPlayerGameobject != null && CustomMaterialPlayerGameobject.activeInHierarchy)
            return true;
        return false;
    }


    void handleVideoEnd()
    {
        // The END state is checked only while a video object is active. videoEnded then stays true
        // until closeVideo, replay or setVideoTimeAndPlay clears it, and the switch below runs
        // every frame meanwhile.
        if (CurrentPlayer != null && !videoEnded && videoIsActiv() && CurrentPlayer.GetCurrentState() == MediaPlayerCtrl.MEDIAPLAYER_STATE.END)
            videoEnded = true;
       

        if (videoEnded)
        {
            switch (videoEndtype)
            {

                case VideoTrackable.EndType.Close:
                    // This runs each frame until closing finishes; the videoIsClosing guard in
                    // closeVideoPlayer starts only one close.
                    closeVideoPlayer();
                    break;

                // ActivateObjects comes from the play call that started the video, so an end before
                // any play call here would find it null.
                case VideoTrackable.EndType.CloseAndSetActive:
                    closeVideoPlayer();
                    for (int i = 0; i < ActivateObjects.Length; i++)
                    {
                        if (!ActivateObjects[i].activeInHierarchy)
                            ActivateObjects[i].SetActive(true);
                    }

                    break;

                case VideoTrackable.EndType.Replay:
                    // The flag keeps a replay coroutine from starting on each of the frames before
                    // replay clears videoEnded.
                    if (!replaying)
                    {
                        replaying = true;
                        StartCoroutine(replay());
                    }
                    break;

                case VideoTrackable.EndType.Stop:
                    // videoEnded stays true here, so play calls are refused until the video is
                    // closed or the slider restarts it.
                    break;

                default:
                    break;
            }

        }
    }

    public void playVideoFullscreen(string path, VideoTrackable.EndType endtype, GameObject[] ActivateObjects)
    {

        // This is set before any early return, so it names the requested video even when the call
        // is refused.
        currentVideo = path;

        Debug.Log("playVideoFullscreen");
        Debug.Log("status: " + videoIsLoading + " " + videoIsClosing + " " + Wait + " " + paused + " " + videoEnded);

        if (FullscreenVideoPlayer == null)
            return;

        // Detects a finished video now instead of waiting for Update, so the gate below already
        // sees it.
        if (CurrentPlayer != null && !videoEnded && videoIsActiv() && CurrentPlayer.GetCurrentState() == MediaPlayerCtrl.MEDIAPLAYER_STATE.END)
            videoEnded = true;

        // Nothing starts while either player is playing.
        if (FullscreenVideoPlayer.GetCurrentState() == MediaPlayerCtrl.MEDIAPLAYER_STATE.PLAYING)
            return;

        if (CustomMaterialPlayer != null && CustomMaterialPlayer.GetCurrentState() == MediaPlayerCtrl.MEDIAPLAYER_STATE.PLAYING)
            return;

        path = videoPath + path;

        if (!videoIsLoading && !videoIsClosing && !Wait && !paused && !videoEnded && !LoadSceneHandler.Instance.IsSceneUnloading())
        {
            Debug.Log("playVideoFullscreen");
            if (File.Exists(path) || TestEditor)
            {
                videoIsLoading = true;
                // The object is activated before loading, so videoIsActiv is true from here on.
                FullscreenVideoPlayerGameObject.SetActive(true);
                CurrentPlayer = FullscreenVideoPlayer;
                videoEndtype = endtype;
                this.ActivateObjects = ActivateObjects;
                isPlayingOnMarker = false;
                // Fullscreen playback always hides the marker player.
                VideoPlayerMarker.SetActive(false);
                GoogleTracker.Instance.trackEvent("Video Play", currentVideo);
                StartCoroutine(loadAndPlayVideo(path, FullscreenVideoPlayer));
            }
        }
    }

    /// <summary>
    /// Like playVideoFullscreen, but it plays on the given player and shows the picture on
    /// videoMaterial. The path is relative to persistentDataPath, and isMarker selects playback on
    /// the marker without controls.
    /// </summary>
    public void playVideoMaterial(string path, MediaPlayerCtrl player, GameObject videoMaterial, VideoTrackable.EndType endtype, GameObject[] ActivateObjects, bool isMarker = false)
    {
        Debug.Log("playVideoMaterial");
        currentVideo = path;
        if (CurrentPlayer != null && !videoEnded && videoIsActiv() && CurrentPlayer.GetCurrentState() == MediaPlayerCtrl.MEDIAPLAYER_STATE.END)
            videoEnded = true;

        if (player == null || videoMaterial == null)
            return;

        if (FullscreenVideoPlayer.GetCurrentState() == MediaPlayerCtrl.MEDIAPLAYER_STATE.PLAYING)
            return;

        if (!videoIsLoading && !videoIsClosing && !Wait && !paused && !videoEnded && !LoadSceneHandler.Instance.IsSceneUnloading())
        {
            path = videoPath + path;

            if (CustomMaterialPlayer != null && CustomMaterialPlayer.GetCurrentState() == MediaPlayerCtrl.MEDIAPLAYER_STATE.PLAYING)
                return;

            // The player and material object are recorded before the file check, so videoIsActiv
            // follows this object even when the file is missing.
            CustomMaterialPlayer = player;
            CustomMaterialPlayerGameobject = videoMaterial;

            // When the material object has a Renderer, it replaces the first target-material slot
            // so the player draws onto it.
            if (CustomMaterialPlayer.m_TargetMaterial.Length > 0 && videoMaterial.GetComponent<Renderer>() != null)
                CustomMaterialPlayer.m_TargetMaterial[0] = videoMaterial;

            if (File.Exists(path) || TestEditor)
            {
                videoIsLoading = true;
                videoMaterial.SetActive(true);
                player.gameObject.SetActive(true);
                CurrentPlayer = CustomMaterialPlayer;
                videoEndtype = endtype;
                this.ActivateObjects = ActivateObjects;
                isPlayingOnMarker = isMarker;
                if (!isMarker)
                    VideoPlayerMarker.SetActive(false);
                GoogleTracker.Instance.trackEvent("Video Play", currentVideo);
                // Material playback forces landscape; closeVideo sets AutoRotation back.
                Screen.orientation = ScreenOrientation.LandscapeLeft;
                StartCoroutine(loadAndPlayVideo(path, CustomMaterialPlayer));
            }
        }
    }

    IEnumerator loadAndPlayVideo(string path, MediaPlayerCtrl player)
    {

        // Unused assets are unloaded and a garbage collection is forced before the player loads
        // the file.
        Resources.UnloadUnusedAssets();
        GC.Collect();



        Debug.Log("loadAndPlayVideo");
        player.Load("file://" + path);

        // Waits as long as the player reports NOT_READY, with no timeout. Until this coroutine
        // ends, videoIsLoading stays true and blocks other play and pause calls.
        while (player.GetCurrentState() == MediaPlayerCtrl.MEDIAPLAYER_STATE.NOT_READY)
        {
            yield return null;
        }
        yield return new WaitForEndOfFrame();
        Debug.Log("Play");
        player.Play();
        yield return new WaitForEndOfFrame();
        setStatusPlaying();
        videoIsLoading = false;

    }

    /// <summary>
    /// The fullscreen player takes precedence when both are active. The controls are hidden even
    /// when nothing is open, but videoIsClosing is set only when a close coroutine starts.
    /// </summary>
    public void closeVideoPlayer()
    {
        if (!videoIsClosing)
        {
            if (FullscreenVideoPlayerGameObject.activeInHierarchy)
            {
                videoIsClosing = true;
                StartCoroutine(closeVideo(FullscreenVideoPlayerGameObject, FullscreenVideoPlayer));
            }
            else if (CustomMaterialPlayerGameobject != null && CustomMaterialPlayerGameobject.activeInHierarchy)
            {
                videoIsClosing = true;
                StartCoroutine(closeVideo(CustomMaterialPlayerGameobject, CustomMaterialPlayer));
            }
            videoControls.SetActive(false);
        }
    }

    IEnumerator closeVideo(GameObject GameObjectToClose, MediaPlayerCtrl videoPlayerToStop)
    {
        if (videoEnded)
        {
            // Positions are in milliseconds and divided as integers, so 65400 ms reports 65
            // seconds.
            float currentSeconds = CurrentPlayer.GetSeekPosition() / 1000;
            GoogleTracker.Instance.trackEvent("Video Stop", currentVideo, "Abgelaufen", Convert.ToInt64(currentSeconds));
        }
        else
        {
            float currentSeconds = CurrentPlayer.GetSeekPosition() / 1000;
            // A duration of 0, before the player knows it, counts as 0 percent.
            float percent = CurrentPlayer.GetDuration() == 0 ? 0 : (float)CurrentPlayer.GetSeekPosition() / CurrentPlayer.GetDuration() * 100;
            GoogleTracker.Instance.trackEvent("Video Stop", currentVideo, "Abbruch nach " + (long)currentSeconds + " Sekunden", Convert.ToInt64(percent));
        }
        

        videoPlayerToStop.Stop();
        yield return new WaitForEndOfFrame();

        // The black texture goes on the player's own renderer if it has one, and otherwise on the
        // material object.
        if(videoPlayerToStop.GetComponent<Renderer>() != null)
            videoPlayerToStop.GetComponent<Renderer>().material.mainTexture = Texture2D.blackTexture;
        else if(CustomMaterialPlayerGameobject.GetComponent<Renderer>() != null)
            CustomMaterialPlayerGameobject.GetComponent<Renderer>().material.mainTexture = Texture2D.blackTexture;

        GameObjectToClose.SetActive(false);

        // A custom player's own GameObject is also turned off; the fullscreen player stays under
        // its already inactive parent object.
        if(CurrentPlayer != null && CurrentPlayer != FullscreenVideoPlayer)
            CurrentPlayer.gameObject.SetActive(false);

        yield return new WaitForEndOfFrame();

        // Starts the 2-second cooldown and clears the state that blocked play calls;
        // setStatusPlaying resets paused and the buttons for the next video.
        Wait = true;
        videoEnded = false;
        videoIsClosing = false;
        setStatusPlaying();

        for (int i = 0; i < objectsToHide.Length; i++)
        {
            objectsToHide[i].SetActive(true);
        }

        // Restores AutoRotation after every close, fullscreen ones included.
        Screen.orientation = ScreenOrientation.AutoRotation;
    }

    /// <summary>
    /// The paused flag and the buttons flip even when pauseVideo or unPauseVideo made no change to
    /// the player.
    /// </summary>
    public void pauseUnPauseVideo()
    {
        Debug.Log("pauseUnPauseVideo");
        if (paused)
        {
            unPauseVideo();
            setStatusPlaying();
        }
        else
        {
            pauseVideo();
            setStatusPaused();
        }
    }

    public void pauseVideo()
    {
        // Only a PLAYING player is paused, and not while loading, closing or in the cooldown.
        if (!videoIsLoading && !videoIsClosing && !Wait && CurrentPlayer != null && CurrentPlayer.GetCurrentState() == MediaPlayerCtrl.MEDIAPLAYER_STATE.PLAYING)
        {
            CurrentPlayer.Pause();
        }
    }

    public void unPauseVideo()
    {
        if (!videoIsLoading && !videoIsClosing && !Wait)
        {
            if (CurrentPlayer != null && CurrentPlayer.GetCurrentState() == MediaPlayerCtrl.MEDIAPLAYER_STATE.PAUSED)
            {
                CurrentPlayer.Play();
            }
            // Resets the controls countdown even if the player was not paused.
            CurrentShowControlsTime = showControlsTime;

        }
    }

    public MediaPlayerCtrl getCurrentPlayer()
    {
        return CurrentPlayer;
    }

    public GameObject getCurrentMaterialPlayerGameobject()
    {
        return CustomMaterialPlayerGameobject;
    }


    void setStatusPlaying()
    {
        paused = false;
        pauseButton.SetActive(true);
        playButton.SetActive(false);
    }

    void setStatusPaused()
    {
        paused = true;
        pauseButton.SetActive(false);
        playButton.SetActive(true);
    }


    /// <summary>
    /// Not used for marker playback. While the slider is not held it follows the playback position
    /// as a fraction from 0 to 1, and while it is held the time text shows the slider's target
    /// instead.
    /// </summary>
    void handleVideoControls()
    {
        if (showControls && !isPlayingOnMarker)
        {
            if (FullscreenVideoPlayerGameObject.activeInHierarchy || CustomMaterialPlayerGameobjectExistsAndIsActiv())
            {
                if (!sliderSelected)
                {
                    setVideoTimeText();
                    // Skipped while the duration is still 0, to avoid dividing by zero.
                    if (CurrentPlayer.GetDuration() != 0)
                        timeSlider.value = (float)CurrentPlayer.GetSeekPosition() / CurrentPlayer.GetDuration();
                }
                else
                {
                    setVideoTimeTextBySlider();
                }
                if (Input.GetMouseButtonDown(0))
                {
                    if (videoControls.activeInHierarchy)
                    {
                        // Screen y starts at the bottom, so on a 1920-pixel-high screen a tap
                        // above y = 480 hides the controls, while taps in the bottom quarter leave
                        // them open.
                        if (Input.mousePosition.y > Screen.height / 4)
                            videoControls.SetActive(false);
                    }
                    else
                    {
                        videoControls.SetActive(true);
                        CurrentShowControlsTime = showControlsTime;
                    }
                }

                if (videoControls.activeInHierarchy)
                {
                    CurrentShowControlsTime -= Time.deltaTime;
                    // The controls hide when the countdown expires; while the slider is held, the
                    // countdown restarts instead.
                    if (CurrentShowControlsTime < 0)
                    {
                        if (!sliderSelected)
                        {
                            videoControls.SetActive(false);
                        }
                        else
                        {
                            CurrentShowControlsTime = showControlsTime;
                        }
                    }
                }
            }
        }
    }

    bool CustomMaterialPlayerGameobjectExistsAndIsActiv()
    {
        if (CustomMaterialPlayerGameobject != null && CustomMaterialPlayerGameobject.activeInHierarchy)
            return true;
        return false;
    }

    /// <summary>
    /// Converts milliseconds to m:ss. For example, 125000 ms gives 2 minutes and 125 − 120 = 5
    /// seconds, shown as "2:05".
    /// </summary>
    void setVideoTimeText()
    {
        if (videoControls.activeInHierarchy && CurrentPlayer != null)
        {
            int minutes = (CurrentPlayer.GetDuration() / 60000);
            int seconds = (CurrentPlayer.GetDuration() / 1000) - (minutes * 60);
            if (seconds < 10)
                durationTimeText.text = "" + minutes + ":0" + seconds;
            else
            {
                if (seconds >= 60)
                    seconds = 59;
                durationTimeText.text = "" + minutes + ":" + seconds;
            }


            minutes = (CurrentPlayer.GetSeekPosition() / 60000);
            seconds = (CurrentPlayer.GetSeekPosition() / 1000) - (minutes * 60);
            if (seconds < 10)
                currentTimeText.text = "" + minutes + ":0" + seconds;
            else
            {
                if (seconds >= 60)
                    seconds = 59;
                currentTimeText.text = "" + minutes + ":" + seconds;
            }
        }
    }
    /// <summary>
    /// Shows the time the slider points at. For example, a 200000 ms video with the slider at 0.5
    /// shows 100000 ms as "1:40".
    /// </summary>
    void setVideoTimeTextBySlider()
    {
        if (videoControls.activeInHierarchy && CurrentPlayer != null)
        {

            int minutes = (CurrentPlayer.GetDuration() / 60000);
            int seconds = (CurrentPlayer.GetDuration() / 1000) - (minutes * 60);
            if (seconds < 10)
                durationTimeText.text = "" + minutes + ":0" + seconds;
            else
            {
                if (seconds >= 60)
                    seconds = 59;
                durationTimeText.text = "" + minutes + ":" + seconds;
            }

            minutes = ((int)(CurrentPlayer.GetDuration() * timeSlider.value) / 60000);
            seconds = ((int)(CurrentPlayer.GetDuration() * timeSlider.value) / 1000) - (minutes * 60);
            if (seconds < 10)
                currentTimeText.text = "" + minutes + ":0" + seconds;
            else
            {
                if (seconds >= 60)
                    seconds = 59;
                currentTimeText.text = "" + minutes + ":" + seconds;
            }
        }
    }



    /// <summary>
    /// Called on slider release. A finished video is restarted through a guarded coroutine, while a
    /// playing or paused one seeks directly; for example, 0.25 × 120000 ms seeks to 30000 ms.
    /// </summary>
    public void setVideoTimeSlider()
    {
        if (videoControls.activeInHierarchy && CurrentPlayer != null)
        {
            if (CurrentPlayer.GetCurrentState() == MediaPlayerCtrl.MEDIAPLAYER_STATE.END)
            {
                if (!seekTo)
                {
                    seekTo = true;
                    StartCoroutine(setVideoTimeAndPlay());
                }
            }
            else if (CurrentPlayer.GetCurrentState() == MediaPlayerCtrl.MEDIAPLAYER_STATE.PLAYING || CurrentPlayer.GetCurrentState() == MediaPlayerCtrl.MEDIAPLAYER_STATE.PAUSED)
            {
                int timePosition = (int)(timeSlider.value * CurrentPlayer.GetDuration());
                CurrentPlayer.SeekTo(timePosition);
            }
        }
    }

    /// <summary>
    /// The target is read before Play, and Play is called again a frame later before seeking.
    /// Clearing videoEnded at the end stops handleVideoEnd from acting on the old END state.
    /// </summary>
    IEnumerator setVideoTimeAndPlay()
    {
        int timePosition = (int)(timeSlider.value * CurrentPlayer.GetDuration());
        CurrentPlayer.Play();
        yield return new WaitForEndOfFrame();
        CurrentPlayer.Play();
        CurrentPlayer.SeekTo(timePosition);
        videoEnded = false;
        seekTo = false;
    }

    /// <summary>
    /// Play is called twice, 0.5 seconds apart. videoEnded stays true in between, and only the
    /// replaying flag keeps handleVideoEnd from starting further replays.
    /// </summary>
    IEnumerator replay()
    {
        CurrentPlayer.Play();
        yield return new WaitForSeconds(0.5f);
        CurrentPlayer.Play();
        videoEnded = false;
        replaying = false;
    }
}
