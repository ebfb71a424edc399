/*
 * Awake publishes a single static instance holding two scene and video name strings; openURL only
 * forwards to Application.OpenURL.
 */
using UnityEngine;

public class SceneHandler : MonoBehaviour {


    public static SceneHandler Instance;
    public string currentAddedScene = string.Empty;
    public string currentVideo = string.Empty;

    void Awake()
    {
        Instance = this;
    }


    public void openURL(string url)
    {
        Application.OpenURL(url);
    }
}
