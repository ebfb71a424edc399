/*
 * At startup this checks a remote JSON manifest and compares its JsonVersion with the version
 * stored in PlayerPrefs. If the remote version is newer, it saves the manifest locally and offers
 * a download. Asset bundles are fetched into Unity's cache and videos into persistentDataPath, and
 * each file's version is recorded in PlayerPrefs under its URL. Every path, including timeout,
 * errors and skip, ends in loadAssetBundlesFromCache. That method reloads the local manifest,
 * loads the cached bundles it lists and then loads startScene. JsonData and the PlayerPrefs
 * entries are the state shared by all steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Events;

public class UpdateHandler : MonoBehaviour
{

    public string URL_JsonInfo = "https://content.example/ImmoAr/AssetBundles/JsonInfo.json";
    /// <summary>
    /// Set in Start, so it is empty until then.
    /// </summary>
    string JsonFileLocalStorage = string.Empty;
    public bool resetPlayerPrefs = false;
    public bool cleanCache = false;
    public string startScene;
    public GameObject loadingScreen;

    public GameObject progressBarObject;
    public Image progressBar;

    public GameObject UpdateButtons;

    public Text status;

    /// <summary>
    /// True from the start of an asynchronous scene load until it completes; further loadScene
    /// calls are ignored in that time.
    /// </summary>
    private bool isLoadingScene = false;

    /// <summary>
    /// Holds the web manifest after checkUpdates and is replaced by the local file in
    /// loadAssetBundlesFromCache; the size and download methods read it directly.
    /// </summary>
    SimpleJSON.JSONNode JsonData;

    // Use this for initialization
    void Start()
    {
        // Keeps the screen on for the whole app, including long downloads.
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        JsonFileLocalStorage = Application.persistentDataPath + "/JsonInfo.json";
        StartCoroutine(checkUpdates());
    }

    IEnumerator checkUpdates()
    {

        // The seconds since the Unix epoch are appended as a query string, so each request uses a
        // different URL.
        TimeSpan span = DateTime.Now - DateTime.UnixEpoch.ToLocalTime();

        string jsonInfo = URL_JsonInfo + "?" + span.TotalSeconds;

        WWW www = new WWW(jsonInfo);
        status.text = "Suche nach Updates...";

        // The timeout is 10 seconds of frame time, counted down by deltaTime each frame.
        float timer = 10;
        while (!www.isDone && timer > 0)
        {
            timer -= Time.deltaTime;
            yield return new WaitForEndOfFrame();
        }

        // An unfinished request takes the timeout path, also when the timer lands exactly on 0.
        if (!www.isDone)
        {
            Debug.Log("Timeout, can not access data, continue to start scene");
            www.Dispose();
            loadAssetBundlesFromCache();
        }
        else
        {
            if (string.IsNullOrEmpty(www.error))
            {
                string jsonText = www.text;
                int webJsonVersion;
                try
                {
                    JsonData = SimpleJSON.JSON.Parse(jsonText);
                    Debug.Log(JsonData.ToString());
                    // JsonVersion must parse as an integer; otherwise the catch below takes over.
                    webJsonVersion = int.Parse(JsonData["JsonVersion"].Value);
                }
                catch (Exception e)
                {
                    // An answer without a readable JsonVersion continues with local data.
                    Debug.Log("JSON error " + e.Message);
                    loadAssetBundlesFromCache();
                    yield break;
                }
                // A missing stored version reads as 0, so on a first run any manifest with a
                // JsonVersion of 1 or more counts as newer.
                if (webJsonVersion == PlayerPrefs.GetInt("JsonDataVersion", 0))
                {
                    //Content is on newest Version
                    loadAssetBundlesFromCache();
                }
                else if (webJsonVersion > PlayerPrefs.GetInt("JsonDataVersion", 0))
                {
                    // The manifest is written before the user chooses. After SkipDownload the
                    // local file already holds the new manifest, while JsonDataVersion keeps its
                    // old value, so the next start offers the update again.
                    WriteFile(JsonFileLocalStorage, jsonText);
                    //Webversion is newer, show info message
                    showNewInformation();
                }
                else
                {
                    //Webversion is older, continue with local data
                    loadAssetBundlesFromCache();
                }
            }
            else
            {
                Debug.Log("www.error " + www.error);
                loadAssetBundlesFromCache();
            }
        }
    }

    void showNewInformation()
    {
        // This is the sum in megabytes of the files still to fetch; F1 shows one decimal, so 12.36
        // becomes "12.3".
        float neededMegaBytes = getAvailableNewDataSize();
        status.text = "Es sind neue Inhalte verfügbar. Möchten Sie diese jetzt runterladen? (WLAN empfohlen)\n(" + neededMegaBytes.ToString("F1") + "MB)";
        UpdateButtons.SetActive(true);
    }

    /// <summary>
    /// Button handler; it hides the buttons before the routine starts so the download cannot be
    /// started twice.
    /// </summary>
    public void DownloadNewData()
    {
        UpdateButtons.SetActive(false);
        StartCoroutine(DownloadNewDataRoutine());
    }

    /// <summary>
    /// Button handler; it continues with whatever the local manifest and cache already hold.
    /// </summary>
    public void SkipDownload()
    {
        UpdateButtons.SetActive(false);
        loadAssetBundlesFromCache();
    }

    IEnumerator DownloadNewDataRoutine()
    {
        // Wait for the Caching system to be ready
        while (!Caching.ready)
        {
            yield return null;
        }

        // This is the same sum shown to the user and is the denominator for the progress bar.
        float downloadSize = getAvailableNewDataSize();
        float allMegaByteLoaded = 0;
        float currentMegaByteLoaded = 0;
        bool allLoaded = true;

        progressBarObject.SetActive(true);

        for (int i = 0; i < JsonData["AssetBundles"].Count; i++)
        {
            int bundleVersion = int.Parse(JsonData["AssetBundles"][i]["version"].Value);
            string assetBundleURL = JsonData["AssetBundles"][i]["url_Android"].Value;
            // GetInt without a default returns 0 for an unknown URL, so any bundle version above 0
            // is downloaded once and again whenever the manifest raises it.
            if (bundleVersion > PlayerPrefs.GetInt(assetBundleURL))
            {
                float fileSize = float.Parse(JsonData["AssetBundles"][i]["size_Android"].Value);
                // LoadFromCacheOrDownload stores the bundle in Unity's cache under this version,
                // and the loader later asks for exactly that version.
                using (WWW www = WWW.LoadFromCacheOrDownload(assetBundleURL, bundleVersion))
                {
                    while (!www.isDone)
                    {
                        // Worked example: with 10 MB already finished, a 20 MB file at progress
                        // 0.5 gives 10 + 20 × 0.5 = 20 MB shown against the total.
                        float progress = (float)Math.Round(www.progress, 2);
                        currentMegaByteLoaded = allMegaByteLoaded + (fileSize * progress);
                        progressBar.fillAmount = (currentMegaByteLoaded / downloadSize);
                        status.text = "Download läuft...\n<size=18>" + currentMegaByteLoaded.ToString("F1") + "/" + downloadSize.ToString("F1") + "MB</size>";
                        yield return null;
                    }

                    if (!string.IsNullOrEmpty(www.error))
                    {
                        Debug.Log("Fehler beim Laden des Assetbundles " + assetBundleURL + " " + www.error);
                        allLoaded = false;
                    }
                    else
                    {
                        Debug.Log("Assetbundle done");
                        AssetBundle bundle = www.assetBundle;
                        // The version is recorded only on success, so a failed bundle is still
                        // counted as pending next time.
                        PlayerPrefs.SetInt(assetBundleURL, bundleVersion);
                    }

                }

                // The size is added even after an error, so the bar keeps moving toward the total.
                allMegaByteLoaded += fileSize;

                // Wait a single frame for the memory to be freed by the web stream or it may crash
                yield return new WaitForEndOfFrame();
            }
        }

        for (int i = 0; i < JsonData["Videos"].Count; i++)
        {
            int videoVersion = int.Parse(JsonData["Videos"][i]["version"].Value);
            if (videoVersion > PlayerPrefs.GetInt(JsonData["Videos"][i]["url"].Value))
            {
                float fileSize = float.Parse(JsonData["Videos"][i]["size"].Value);
                // Videos are downloaded fully into memory through WWW and are not cached like
                // bundles; they are written to disk below.
                WWW www = new WWW(JsonData["Videos"][i]["url"].Value);
                while (!www.isDone)
                {
                    float progress = (float)Math.Round(www.progress, 2);
                    currentMegaByteLoaded = allMegaByteLoaded + (fileSize * progress);
                    progressBar.fillAmount = (currentMegaByteLoaded / downloadSize);
                    status.text = "Download läuft...\n<size=18>" + currentMegaByteLoaded.ToString("F1") + "/" + downloadSize.ToString("F1") + "MB</size>";
                    yield return null;
                }

                allMegaByteLoaded += fileSize;
                // The file name is the last URL segment; for example, ".../media/clip.mp4" is
                // saved as persistentDataPath/clip.mp4.
                string videoName = getName(JsonData["Videos"][i]["url"].Value);
                string savePath = Application.persistentDataPath + "/" + videoName;
                // A name that does not resolve to a file inside persistentDataPath, such as "..",
                // is skipped. This does not clear allLoaded.
                if (!isInsideFolder(savePath, Application.persistentDataPath))
                {
                    Debug.Log("Ungültiger Dateiname " + JsonData["Videos"][i]["url"].Value);
                    www.Dispose();
                    continue;
                }
                yield return new WaitForSeconds(0.5f);
                if (!string.IsNullOrEmpty(www.error))
                {
                    Debug.Log("Fehler beim Laden des Assetbundles " + JsonData["Videos"][i]["url"].Value + " " + www.error);
                    allLoaded = false;
                }
                else
                {
                    // Written only after the error check, so a failed request leaves no file.
                    File.WriteAllBytes(savePath, www.bytes);
                    // The version is recorded only if the file is on disk after writing.
                    if (File.Exists(savePath))
                    {
                        Debug.Log("File.Exists (savePath)");
                        PlayerPrefs.SetInt(JsonData["Videos"][i]["url"].Value, videoVersion);
                    }

                }
                www.Dispose();
            }
        }

        // The status shows the full total at the end, whether or not every file succeeded.
        status.text = "Download läuft...\n<size=16>" + downloadSize.ToString("F1") + "/" + downloadSize.ToString("F1") + "MB</size>";
        int jsonVersion = int.Parse(JsonData["JsonVersion"].Value);
        // The JSON version is stored only when no file failed, so a failed file is offered again on
        // the next check.
        if (allLoaded)
            PlayerPrefs.SetInt("JsonDataVersion", jsonVersion);
        progressBarObject.SetActive(false);
        yield return new WaitForEndOfFrame();

        // Bundles are then loaded from the manifest saved to disk, not from the web copy in
        // JsonData.
        loadAssetBundlesFromCache();
    }

    /// <summary>
    /// Both paths are made absolute, and the folder gets exactly one trailing separator, so
    /// "/data/app" does not match "/data/apple/x". The path must also be strictly longer than the
    /// folder, so the folder itself is rejected.
    /// </summary>
    bool isInsideFolder(string path, string folder)
    {
        string fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string fullPath = Path.GetFullPath(path);
        return fullPath.Length > fullFolder.Length && fullPath.StartsWith(fullFolder, StringComparison.Ordinal);
    }

    /// <summary>
    /// If there is no "/", LastIndexOf gives -1 and the whole string is returned.
    /// </summary>
    string getName(string path)
    {
        int pos = path.LastIndexOf("/");
        return path.Substring(pos + 1);
    }

    /// <summary>
    /// Uses the same "newer than stored version" test as DownloadNewDataRoutine, so the offered
    /// size and the download loop cover the same files.
    /// </summary>
    float getAvailableNewDataSize()
    {
        float dataSize = 0;
        for (int i = 0; i < JsonData["AssetBundles"].Count; i++)
        {
            int bundleVersion = int.Parse(JsonData["AssetBundles"][i]["version"].Value);
            string assetBundleURL = JsonData["AssetBundles"][i]["url_Android"].Value;
            if (bundleVersion > PlayerPrefs.GetInt(assetBundleURL))
            {
                float fileSize = float.Parse(JsonData["AssetBundles"][i]["size_Android"].Value);
                dataSize += fileSize;
            }
        }

        for (int i = 0; i < JsonData["Videos"].Count; i++)
        {
            int videoVersion = int.Parse(JsonData["Videos"][i]["version"].Value);
            if (videoVersion > PlayerPrefs.GetInt(JsonData["Videos"][i]["url"].Value))
            {
                float fileSize = float.Parse(JsonData["Videos"][i]["size"].Value);
                dataSize += fileSize;
            }
        }

        return dataSize;
    }

    void loadAssetBundlesFromCache()
    {
        // Without a saved manifest, for example on a first run with no reachable server, the start
        // scene loads directly with no bundles.
        if (File.Exists(JsonFileLocalStorage))
        {
            string json = File.ReadAllText(JsonFileLocalStorage);
            JsonData = SimpleJSON.JSON.Parse(json);

            StartCoroutine(loadAssetBundlesFromCacheRoutine());
        }
        else
        {
            loadScene(startScene);
        }
    }


    IEnumerator loadAssetBundlesFromCacheRoutine()
    {
        status.text = string.Empty;
        loadingScreen.SetActive(true);
        // Wait for the Caching system to be ready
        while (!Caching.ready)
        {
            yield return null;
        }

        for (int i = 0; i < JsonData["AssetBundles"].Count; i++)
        {
            string assetBundleURL = JsonData["AssetBundles"][i]["url_Android"].Value;
            // Only bundles with a recorded version above 0, meaning at least one successful
            // download, are loaded.
            if (PlayerPrefs.GetInt(assetBundleURL) > 0)
            {
                // Load the AssetBundle file from Cache if it exists with the same version or download and store it in the cache
                using (WWW www = WWW.LoadFromCacheOrDownload(assetBundleURL, PlayerPrefs.GetInt(assetBundleURL)))
                {
                    // Yielding the WWW waits until the cached or downloaded bundle is ready.
                    yield return www;
                    if (!string.IsNullOrEmpty(www.error))
                    {
                        Debug.Log("Fehler beim Laden des Assetbundles " + assetBundleURL + " " + www.error);
                    }
                    else
                    {
                        Debug.Log("Assetbundle loaded");
                        // Reading assetBundle loads the bundle into memory; the reference itself
                        // is not kept.
                        AssetBundle bundle = www.assetBundle;
                    }
                }
            }
        }

        loadScene(startScene);
    }

    void WriteFile(string path, string text)
    {
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Public so it can be called directly; the flag makes a second call during a load do nothing.
    /// </summary>
    public void loadScene(string scene)
    {
        if (!isLoadingScene)
        {
            isLoadingScene = true;
            StartCoroutine(loadLevelRoutine(scene));
        }
    }

    IEnumerator loadLevelRoutine(string scene)
    {

        AsyncOperation async = SceneManager.LoadSceneAsync(scene);
        while (!async.isDone)
        {
            if (loadingScreen != null)
            {
                // The loading screen is activated on every frame while the load runs and is
                // null-checked here.
                loadingScreen.SetActive(true);
            }

            yield return 0;
        }
        isLoadingScene = false;
    }
}
