using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class UpdateTests
{
    static bool StartSceneLoaded()
    {
        return SceneManager.GetSceneByName(Scenes.ARMain).isLoaded;
    }

    [Fact]
    public void NewerContentIsOfferedWithItsSize()
    {
        using (Content content = new Content())
        {
            content.Start();
            Assert.True(Content.RunUntil(() => Content.Visible("DownloadButton")));
            Assert.StartsWith("Es sind neue Inhalte verfügbar", Scenes.status.text);
            Assert.EndsWith("(5.5MB)", Scenes.status.text);
            Assert.True(Content.Visible("SkipButton"));
        }
    }

    /// <summary>
    /// The same or an older JsonVersion, an HTTP error and a server that never answers all go on
    /// with the cached bundles; the last one after 10 s of frame time.
    /// </summary>
    [Theory]
    [InlineData("same")]
    [InlineData("older")]
    [InlineData("error")]
    [InlineData("silent")]
    public void NoNewerContentGoesOnWithTheCachedBundles(string answer)
    {
        using (Content content = new Content())
        {
            content.StartDownloaded();
            int bundleRequests = content.Requests("/bundles/");
            if (answer == "older")
                content.Publish(0);
            content.silent = answer == "silent";
            if (answer == "error")
                content.files.Remove("/JsonInfo.json");

            content.Start(again: true);

            Assert.True(Content.RunUntil(StartSceneLoaded, 12));
            Assert.True(Application.CanStreamedLevelBeLoaded("House"));
            Assert.Equal(bundleRequests, content.Requests("/bundles/"));
        }
    }

    [Fact]
    public void DownloadStoresNewFilesAndOpensTheStartScene()
    {
        using (Content content = new Content())
        {
            // A failed video and one whose name would leave the data folder are stored nowhere.
            string outside = content.Video("/videos/..");
            content.files["/"] = new byte[] { 1 };
            content.Publish(1, 1, ", " + content.Video("/videos/missing.mp4") + ", " + outside);
            content.Start();
            Assert.True(Content.RunUntil(() => Content.Visible("DownloadButton")));

            Commands.Run("press download");
            float lastProgress = 0;
            bool progressMoved = Content.RunUntil(() =>
            {
                lastProgress = Content.Visible("ProgressBar") ? Scenes.progressBar.fillAmount : lastProgress;
                return lastProgress > 0.5f && Scenes.status.text.Contains("/6.5MB");
            });
            Assert.True(progressMoved);
            Assert.True(Content.RunUntil(StartSceneLoaded));

            foreach (string video in new[] { "film", "tour", "panorama", "poster" })
                Assert.True(File.Exists(Path.Combine(content.folder, video + ".mp4")));
            Assert.False(File.Exists(Path.Combine(content.folder, "missing.mp4")));
            Assert.Equal(0, PlayerPrefs.GetInt(content.url + "/videos/.."));
            Assert.Equal(1, PlayerPrefs.GetInt(content.url + "/bundles/house"));
            Assert.Equal(1, PlayerPrefs.GetInt("JsonDataVersion"));
            Assert.True(Application.CanStreamedLevelBeLoaded("House") && Application.CanStreamedLevelBeLoaded("Garden"));

            // A second start offers nothing and takes the bundles from the cache.
            int requests = content.Requests("/bundles/") + content.Requests("/videos/");
            content.Start(again: true);
            Assert.True(Content.RunUntil(StartSceneLoaded));
            Assert.True(Application.CanStreamedLevelBeLoaded("Garden"));
            Assert.Equal(requests, content.Requests("/bundles/") + content.Requests("/videos/"));
        }
    }

    [Fact]
    public void SkipOpensTheStartSceneWithTheCachedBundles()
    {
        using (Content content = new Content())
        {
            content.StartDownloaded();
            int bundleRequests = content.Requests("/bundles/");
            content.Publish(2, houseVersion: 2);
            content.Start(again: true);
            Assert.True(Content.RunUntil(() => Content.Visible("SkipButton")));
            // Only the house bundle is newer than its stored version.
            Assert.EndsWith("(2.0MB)", Scenes.status.text);

            Commands.Run("press skip");

            Assert.True(Content.RunUntil(StartSceneLoaded));
            Assert.True(Application.CanStreamedLevelBeLoaded("House"));
            Assert.Equal(bundleRequests, content.Requests("/bundles/"));
            Assert.Equal(1, PlayerPrefs.GetInt("JsonDataVersion"));
        }
    }
}
