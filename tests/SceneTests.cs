using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class SceneTests
{
    static bool Loaded(string scene)
    {
        return SceneManager.GetSceneByName(scene).isLoaded;
    }

    static bool Shown(string scene)
    {
        return Loaded(scene) && Commands.Shows(Scenes.contents[scene]);
    }

    [Fact]
    public void TargetsLoadHangShowHideAndSwitchTheirScenes()
    {
        using (Content content = new Content())
        {
            content.StartDownloaded();
            Commands.Run("see house");
            Assert.True(Content.RunUntil(() => Shown("House")));
            Engine.Run(0.5f);
            Assert.Equal(2, SceneManager.sceneCount);
            Assert.Same(Scenes.targets["house"].transform, Scenes.contents["House"].transform.parent.parent);

            Commands.Run("lose house");
            Assert.False(Scenes.contents["House"].GetComponent<Collider>().enabled);
            Assert.True(Scenes.contents["House"].activeInHierarchy && !Shown("House"));
            Commands.Run("see house");
            Assert.True(Shown("House") && Scenes.contents["House"].GetComponent<Collider>().enabled);

            Commands.Run("lose house");
            Commands.Run("see garden");
            Assert.True(Content.RunUntil(() => Content.Visible("LoadingProgress")));
            Assert.True(Content.RunUntil(() => Shown("Garden")));
            Assert.False(Loaded("House"));
            Assert.Contains(Scenes.targets["house"], SceneManager.GetSceneByName(Scenes.ARMain).GetRootGameObjects());
            Assert.Same(Scenes.targets["garden"].transform, Scenes.contents["Garden"].transform.parent.parent);
            Assert.True(Content.RunUntil(() => !Content.Visible("LoadingProgress")));

            Commands.Run("lose garden");
            Assert.False(Scenes.contents["Garden"].activeInHierarchy);
            Assert.True(Scenes.contents["Garden"].GetComponent<Renderer>().enabled);
        }
    }

    [Fact]
    public void ATargetWithoutItsSceneShowsTheDownloadInformation()
    {
        using (Content content = new Content())
        {
            content.StartSkipped();

            Commands.Run("see house");
            Engine.Run(0.5f);

            Assert.True(Content.Visible("DownloadInformation house"));
            Assert.Equal(1, SceneManager.sceneCount);
            Commands.Run("lose house");
            Assert.False(Content.Visible("DownloadInformation house"));
        }
    }

    [Fact]
    public void LosingATargetWhileAVideoPlaysUnloadsItsScene()
    {
        using (Content content = new Content())
        {
            content.StartDownloaded();
            Commands.Run("see house");
            Assert.True(Content.RunUntil(() => Shown("House")));
            Commands.Run("lose house");
            Commands.Run("see film");

            Assert.True(Content.RunUntil(() => !Loaded("House")));
            Assert.True(Content.Visible("FullscreenVideo"));
            Assert.Contains(Scenes.targets["house"], SceneManager.GetSceneByName(Scenes.ARMain).GetRootGameObjects());
        }
    }

    /// <summary>
    /// hideID 0 hides the content object, 1 its renderers and colliders; another scene than the
    /// loaded one, and another hideID, change nothing.
    /// </summary>
    [Fact]
    public void HideAndShowSceneActOnlyOnTheLoadedSceneByHideID()
    {
        using (Content content = new Content())
        {
            content.StartDownloaded();
            Commands.Run("see house");
            Assert.True(Content.RunUntil(() => Shown("House")));
            GameObject house = Scenes.contents["House"];
            LoadSceneHandler handler = LoadSceneHandler.Instance;

            handler.hideScene("Garden", 0);
            handler.hideScene("Garden", 1);
            handler.hideScene("House", 2);
            Assert.True(Shown("House"));

            handler.hideScene("House", 0);
            Assert.False(house.activeInHierarchy);
            Assert.True(house.GetComponent<Renderer>().enabled);
            handler.showScene("Garden", 0);
            Assert.False(house.activeInHierarchy);
            handler.showScene("House", 0);
            Assert.True(Shown("House"));

            handler.hideScene("House", 1);
            Assert.True(house.activeInHierarchy && !house.GetComponent<Renderer>().enabled);
            handler.showScene("House", 0);
            Assert.False(house.GetComponent<Renderer>().enabled);
            handler.showScene("House", 1);
            Assert.True(Shown("House") && house.GetComponent<Collider>().enabled);
        }
    }
}
