/*
 * Each frame, this component takes "any renderer in Trackables is enabled" as the sign that its
 * marker is tracked. While the marker is tracked and the scene can be streamed, it asks
 * LoadSceneHandler to load that scene under this transform and to show it unless VideoHandler
 * reports an active video. If the scene is not available, MarkerUpdater shows its download
 * information instead. When tracking is lost, the scene is unloaded if a video is active and only
 * hidden otherwise.
 */
using UnityEngine;

public class LoadSceneTrackable : MonoBehaviour
{
    public MarkerUpdater markerUpdater;
    public string scene = "example";
    public Renderer[] Trackables;
    public enum HideType
    {
        SetRendererInactiv = 0,
        SetGameObjectInactiv = 1
    }
    public HideType hideType;
    public bool showLoadingProgress;

    private int hideID;

    // Use this for initialization
    void Start()
    {
        // The mapping gives SetGameObjectInactiv the ID 0 and SetRendererInactiv the ID 1, which
        // is the reverse of the enum's own numbers, so hideID is not simply the cast enum value.
        switch (hideType)
        {
            case HideType.SetGameObjectInactiv:
                hideID = 0;
                break;
            case HideType.SetRendererInactiv:
                hideID = 1;
                break;
            default:
                hideID = 0;
                break;
        }
    }

    // Update is called once per frame
    void Update()
    {
        if (isTracking())
        {
            if (sceneIsAvailable(scene))
            {
                // This runs on every frame the marker is tracked, not once per detection, and also
                // runs while a video is active.
                LoadSceneHandler.Instance.loadScene(scene, showLoadingProgress, transform);
                if(!VideoHandler.Instance.videoIsActiv())
                    LoadSceneHandler.Instance.showScene(scene, hideID);
                if(markerUpdater != null)
                    markerUpdater.hideDownloadInformation();
            }else if(markerUpdater != null)
                markerUpdater.showDownloadInformation();
        }
        else
        {
                if (VideoHandler.Instance.videoIsActiv())
                {
                    LoadSceneHandler.Instance.unloadScene();
                    if (markerUpdater != null)
                        markerUpdater.hideDownloadInformation();
                }else{
                    LoadSceneHandler.Instance.hideScene(scene, hideID);
                    if (markerUpdater != null)
                        markerUpdater.hideDownloadInformation();
                }
        }
    }

    bool sceneIsAvailable(string name)
    {
        // This is true for scenes in the build and for scenes in loaded asset bundles, which is
        // how scenes downloaded by UpdateHandler become available.
        return Application.CanStreamedLevelBeLoaded(name);
    }

    bool isTracking()
    {
        // An empty Trackables array returns false, so the scene is then never loaded.
        for (int i = 0; i < Trackables.Length; i++)
        {
            if (Trackables[i].enabled)
                return true;
        }
        return false;
    }


}
