/*
 * Tracks one additively loaded scene next to the main AR scene and swaps it on request, with each
 * loadScene call moving a small state machine forward through sceneIsLoading, sceneIsUnloading and
 * loadedScene. Callers must keep calling: the first call starts a load, and a later call, once
 * every scene reports loaded, places the new scene's root objects under one root attached to the
 * trackable's parent. A request for a different scene first unloads the current one and moves the
 * trackable's parent back to "03 AR_Main"; a later call clears the state so the next request can
 * load. hideScene and showScene toggle the attached content.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public class LoadSceneHandler : MonoBehaviour
{
    public GameObject loadingProgress;
    /// <summary>
    /// Empty means nothing is loaded or pending; it is set when a load starts and cleared only
    /// after an unload is seen to have finished.
    /// </summary>
    string loadedScene = string.Empty;
    GameObject RootForAddedScene;
    bool sceneIsUnloading = false;
    bool sceneIsLoading = false;
    /// <summary>
    /// Its parent is moved into the added scene on attach and back to the main scene on unload.
    /// </summary>
    Transform currentTrackable;

    /// <summary>
    /// Set in Awake, so the most recently awakened instance wins.
    /// </summary>
    public static LoadSceneHandler Instance;
    // What hideScene turned off, so that showScene turns on only that.
    HashSet<Component> hiddenComponents = new HashSet<Component>();

    void Awake()
    {
        Instance = this;

        Debug.Log("LoadSceneHandler");
    }

    public void loadScene(string scene, bool showLoadingProgress, Transform trackable)
    {
        if (VideoHandler.Instance.videoIsActiv())
            return;

        // An unload is still in progress: the state is cleared only once additionalSceneExists
        // turns false, and this call does nothing else.
        if (sceneIsUnloading)
        {
            if (!additionalSceneExists())
            {
                sceneIsUnloading = false;
                loadedScene = string.Empty;
            }

            return;
        }

        // The flag is cleared before attaching because addSceneObjectsToRoot does nothing while
        // sceneIsLoading is set.
        if (sceneIsLoading)
        {
            if(additionalSceneExists())
            {
                sceneIsLoading = false;

                addSceneObjectsToRoot(trackable);
            }

            return;
        }

        if (loadedScene == string.Empty)
        {
            if (newSceneCanBeLoaded(scene) && sceneIsAvailable(scene))
            {
                loadedScene = scene;
                sceneIsLoading = true;

                if (showLoadingProgress)
                {
                    GoogleTracker.Instance.trackEvent("SampleClient", scene);
                    
                    LoadSceneAsync(scene);
                 }
                else
                {
                    GoogleTracker.Instance.trackEvent("SampleClient", scene);

                    SceneManager.LoadScene(scene, LoadSceneMode.Additive);
                }
            }
        }
        else if (!sceneIsLoading && scene != loadedScene)
        {
            // Example: "A" is loaded and loadScene("B") arrives, so A starts unloading; calls made
            // while A is still listed return early, the first call after that clears the state,
            // and the call after that starts loading B.
            sceneIsUnloading = true;

            // Detaching the root leaves the content in the old scene, so it is destroyed with that
            // scene while the trackable's parent is moved back to the main scene and survives.
            RootForAddedScene.transform.SetParent(null);
            SceneManager.MoveGameObjectToScene(currentTrackable.parent.gameObject, SceneManager.GetSceneByName("03 AR_Main"));

            SceneManager.UnloadScene(loadedScene); //remove old scene
            Debug.Log("unload");
            Resources.UnloadUnusedAssets();
            System.GC.Collect();
        }
    }

    public void unloadScene()
    {
        // Same finishing check as in loadScene; callers poll this until the flag clears.
        if (sceneIsUnloading)
        {
            //between this frame the new scene is not yet added
            if (!additionalSceneExists())
            {
                sceneIsUnloading = false;
                loadedScene = string.Empty;
            }

            return;
        }

        // Does nothing while a load is pending, so a half-attached scene is never unloaded.
        if (!sceneIsLoading && loadedScene != string.Empty)
        {
            sceneIsUnloading = true;
            RootForAddedScene.transform.SetParent(null);
            SceneManager.MoveGameObjectToScene(currentTrackable.parent.gameObject, SceneManager.GetSceneByName("03 AR_Main"));

            SceneManager.UnloadScene(loadedScene); //remove old scene
        }
    }

    public bool IsSceneUnloading()
    {
        return sceneIsUnloading;
    }

    bool newSceneCanBeLoaded(string scene)
    {
        if (VideoHandler.Instance.videoIsActiv())
            return false;

        if (additionalSceneExists())
        {
            return false;
        }

        if (loadedScene == scene) //is not unload so we can ignore it
        {
            return false;
        }

        return true;
    }

    bool sceneIsAvailable(string name)
    {
        return Application.CanStreamedLevelBeLoaded(name);
    }

    /// <summary>
    /// True only when more than one scene exists and all of them report isLoaded, so a scene that
    /// is still loading or unloading makes it false.
    /// </summary>
    bool additionalSceneExists()
    {
        if(SceneManager.sceneCount > 1)
        {
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                if (!SceneManager.GetSceneAt(i).isLoaded)
                {
                    return false;
                }
            }

            return true;
        }
        else
        {
            return false;
        }
    }

    void addSceneObjectsToRoot(Transform trackable)
    {
        if (!sceneIsUnloading && !sceneIsLoading && loadedScene != string.Empty)
        {
            RootForAddedScene = new GameObject();

            //add separate gameobject to move all object to the scene
            SceneManager.MoveGameObjectToScene(RootForAddedScene, SceneManager.GetSceneByName(loadedScene));

            foreach (GameObject target in SceneManager.GetSceneByName(loadedScene).GetRootGameObjects())
                target.transform.SetParent(RootForAddedScene.transform);

            currentTrackable = trackable;
            // The trackable's parent is detached first because MoveGameObjectToScene only accepts
            // root objects.
            trackable.parent.SetParent(null);
            SceneManager.MoveGameObjectToScene(currentTrackable.parent.gameObject, SceneManager.GetSceneByName(loadedScene));

            // The added content now follows the trackable's parent.
            RootForAddedScene.transform.SetParent(trackable.parent); //set it to ARCamera
        }
    }

    /// <summary>
    /// hideID 0 deactivates the whole root; 1 disables the renderers and colliders, including
    /// inactive ones; any other value does nothing.
    /// </summary>
    public void hideScene(string scene, int hideID) //hideID == 0 hideGameObject == 1 hide renderer
    {
        if (hideID == 0)
        {
            if (!sceneIsUnloading && !sceneIsLoading && loadedScene == scene && RootForAddedScene != null && RootForAddedScene.activeInHierarchy)
            {
                RootForAddedScene.SetActive(false);
            }
        }
        else if (hideID == 1)
        {
            if (!sceneIsUnloading && !sceneIsLoading && loadedScene == scene && RootForAddedScene != null)
            {
                Renderer[] renderers = RootForAddedScene.GetComponentsInChildren<Renderer>(true);
                Collider[] colliders = RootForAddedScene.GetComponentsInChildren<Collider>(true);

                foreach (Renderer r in renderers)
                {
                    // Only components that were enabled are recorded, so showScene won't turn on
                    // ones that were already off.
                    if (r.enabled)
                        hiddenComponents.Add(r);
                    r.enabled = false;
                }

                foreach (Collider c in colliders)
                {
                    if (c.enabled)
                        hiddenComponents.Add(c);
                    c.enabled = false;
                }
            }
        }
    }

    public void showScene(string scene, int hideID) //hideID == 0 hideGameObject == 1 hide renderer
    {
        if (!sceneIsUnloading && !sceneIsLoading && loadedScene == scene)
        {
            if (hideID == 0)
            {
                if (!sceneIsUnloading && !sceneIsLoading && loadedScene == scene && RootForAddedScene != null && !RootForAddedScene.activeInHierarchy)
                {
                    RootForAddedScene.SetActive(true);
                }
            }
            else if (hideID == 1)
            {
                if (!sceneIsUnloading && !sceneIsLoading && loadedScene == scene && RootForAddedScene != null)
                {
                    Renderer[] renderers = RootForAddedScene.GetComponentsInChildren<Renderer>(true);
                    Collider[] colliders = RootForAddedScene.GetComponentsInChildren<Collider>(true);

                    foreach (Renderer r in renderers)
                    {
                        // Remove is true only for components this handler disabled, and it also
                        // clears the record.
                        if (hiddenComponents.Remove(r))
                            r.enabled = true;
                    }

                    foreach (Collider c in colliders)
                    {
                        if (hiddenComponents.Remove(c))
                            c.enabled = true;
                    }
                }
            }
        }
    }

    #region async

    void LoadSceneAsync(string scene)
    {
        // The two coroutines run side by side; the indicator watches for the scene independently
        // of the load.
        StartCoroutine(showLoading());
        StartCoroutine(LoadGameSceneAsync(scene));
    }

    IEnumerator LoadGameSceneAsync(string scene)
    {
        AsyncOperation asyncOperation = SceneManager.LoadSceneAsync(scene, LoadSceneMode.Additive);
        // Activation is held back until progress reaches 0.8 or about 10 seconds of frame time
        // pass; Unity stops progress at 0.9 while activation is disallowed, so the loop ends
        // there.
        asyncOperation.allowSceneActivation = false;

        float timeout = 0;
        while (asyncOperation.progress < 0.8f && timeout < 10)
        {
            timeout += Time.deltaTime;
            yield return new WaitForEndOfFrame();
        }

        // Activate the scene
        asyncOperation.allowSceneActivation = true;
    }

    IEnumerator showLoading()
    {
        if (loadingProgress != null)
        {
            loadingProgress.SetActive(true);
        }

        // The indicator stays on until the added scene reports loaded or 30 seconds of frame time
        // have passed.
        float timeout = 30;
        while (!additionalSceneExists() && timeout > 0)
        {
            timeout -= Time.deltaTime;
            yield return new WaitForEndOfFrame();
        }

        if (loadingProgress != null)
        {
            loadingProgress.SetActive(false);
        }
    }
    #endregion
}
