/*
 * Each frame, the component treats its marker as tracked when any renderer in Trackables is
 * enabled. While tracked, it starts or resumes the configured video through the VideoHandler
 * singleton, if the file exists under persistentDataPath; if not, it asks markerUpdater to show
 * download information. When tracking is lost, it hides the tracking objects and the download
 * information, and pauses a marker video still bound to its material.
 */
using System.IO;
using UnityEngine;

public class VideoTrackable : MonoBehaviour {

	public enum VideoPlayerType
	{
		Fullscreen,
		Panorama,
		Marker
	}

	public enum EndType
	{
		Replay,
		Stop,
		Close,
		CloseAndSetActive
	}

    public GameObject[] ActivateObjectsOnTracking;
    public Renderer[] Trackables;
	public string filename = "example.mp4";

	public MarkerUpdater markerUpdater;

	public VideoPlayerType videoPlayerType = VideoPlayerType.Fullscreen;
	public MediaPlayerCtrl videoPlayer;
	public GameObject videoMaterial;

	public EndType endTyp = EndType.Replay;

	public GameObject[] ActivateObjects;

	private bool tracked = false;

	private void Update () {
		if (isTracking()) {
			tracked = true;
			// Playback is attempted only when no video is active or VideoHandler reports
			// isPlayingOnMarker.
			if(!VideoHandler.Instance.videoIsActiv() || VideoHandler.Instance.isPlayingOnMarker) {
				if(File.Exists(Application.persistentDataPath + "/" + filename))  {
					if(videoPlayerType == VideoPlayerType.Fullscreen) {
						VideoHandler.Instance.playVideoFullscreen(filename, endTyp, ActivateObjects);
					} else if(videoPlayerType == VideoPlayerType.Panorama) {
						VideoHandler.Instance.playVideoMaterial(filename, videoPlayer, videoMaterial, endTyp, ActivateObjects, false);
					} else if(videoPlayerType == VideoPlayerType.Marker) {
						// The same material and filename mean this marker's video is already
						// loaded, so it is resumed rather than restarted.
						if(VideoHandler.Instance.getCurrentMaterialPlayerGameobject() == videoMaterial && VideoHandler.Instance.currentVideo == filename) {
							VideoHandler.Instance.unPauseVideo();
						} else {
							VideoHandler.Instance.playVideoMaterial(filename, videoPlayer, videoMaterial, endTyp, ActivateObjects, true);
						}
					}

					if(markerUpdater != null) {
						markerUpdater.hideDownloadInformation();
					}

					activateObjects(true);
				} else {
					if(markerUpdater != null) {
						markerUpdater.showDownloadInformation();
					}
				}		
			}
		} else {
			activateObjects(false);

			if(File.Exists(Application.persistentDataPath + "/" + filename)) {
				// The tracked flag is cleared here, so the pause runs once per loss of tracking
				// rather than every untracked frame.
				if(videoPlayerType == VideoPlayerType.Marker && VideoHandler.Instance.getCurrentMaterialPlayerGameobject() == videoMaterial && tracked) {
					VideoHandler.Instance.pauseVideo();
					tracked = false;
				}
			}

			if(markerUpdater != null) {
				markerUpdater.hideDownloadInformation();
			}
		}
	}

	private void activateObjects(bool enable) {
		for(int i = 0; i < ActivateObjectsOnTracking.Length; ++i) {
			ActivateObjectsOnTracking[i].SetActive(enable);
		}
	}

	private bool isTracking() {
		// An empty Trackables array yields false, so the marker never counts as tracked.
		for(int i = 0; i < Trackables.Length; ++i) {
			if(Trackables[i].enabled) {
				return true;
			}
		}
		return false;
	}
}
