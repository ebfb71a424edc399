/*
 * Tests that drive the app through a disposable content fixture: each test creates a `Content`,
 * starts it in a mode, issues text commands with `Run`, and waits on conditions with `RunUntil` or
 * advances time with `Engine.Run`. The tests cover startup with cached content, downloading,
 * targets without content, target-bound scenes, and video playback, end actions and guards. The
 * helpers look up the current player, its state and shown scenes fresh on every call, so polling
 * loops see changes as they happen.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Content;
using static MediaPlayerCtrl.MEDIAPLAYER_STATE;
using static Scenes;

public class JobTests {
	/// <summary>
	/// Asks for the current player on each call, so a check made after one video closes and another
	/// opens sees the new one.
	/// </summary>
	static MediaPlayerCtrl Player() => VideoHandler.Instance.getCurrentPlayer();

	/// <summary>
	/// With no current player the null-conditional yields null, which never equals a state, so `Is`
	/// returns false instead of throwing.
	/// </summary>
	static bool Is(MediaPlayerCtrl.MEDIAPLAYER_STATE state) => Player()?.GetCurrentState() == state;

	/// <summary>
	/// The `isLoaded` test comes first, so `contents` is indexed only for a scene that is actually
	/// loaded.
	/// </summary>
	static bool Shown(string scene) => SceneManager.GetSceneByName(scene).isLoaded && Shows(contents[scene]);

	// Same or older JsonVersion, HTTP error, no answer in 10 s, no JSON, a skipped offer of the newer house.
	[Theory]
	[InlineData("same")]
	[InlineData("older")]
	[InlineData("error")]
	[InlineData("silent")]
	[InlineData("skip")]
	[InlineData("broken")]
	public void AStartWithoutDownloadOpensTheCachedBundles(string answer) {
		// The using block disposes the fixture even when an assertion throws, so the next test
		// starts from scratch.
		using (Content content = new()) {
			content.Start("download");
			// The count is taken after the first start has cached the bundles, so the final
			// comparison counts only requests made by the restart.
			int bundleRequests = content.bundleRequests;
			// Only "skip" publishes 2 in both places, which creates a newer offer; "older"
			// publishes 0 as the first value, and every other case republishes 1 and 1.
			content.Publish(answer == "older" ? 0 : answer == "skip" ? 2 : 1, answer == "skip" ? 2 : 1);
			content.silent = answer == "silent";
			if (answer == "error")
				content.files.Remove("/JsonInfo.json");
			if (answer == "broken")
				content.files["/JsonInfo.json"] = "<html>"u8.ToArray();
			// Restarts over the bundles cached by the first start.
			content.Start(again: true);
			if (answer == "skip") {
				// Only the skip case waits on an offer; its size shows at the end of the status
				// text and is then declined.
				Assert.True(RunUntil(() => Visible("SkipButton")));
				Assert.EndsWith("(12.5MB)", status.text);
				Run("press skip");
			}
			// The 12 s limit leaves room for the 10 s no-answer wait in the silent case.
			Assert.True(RunUntil(StartSceneLoaded, 12));
			Assert.True(Application.CanStreamedLevelBeLoaded("House"));
			Assert.Equal(bundleRequests, content.bundleRequests);
		}
	}

	[Fact]
	public void DownloadStoresTheNewFilesAndOpensTheStartScene() {
		using (Content content = new()) {
			// A failed video, and one whose name would leave the data folder, are stored nowhere.
			content.files["/"] = new byte[1];
			// Each call returns a JSON fragment that starts with a comma, so several can be
			// appended to the published list.
			Func<string, string> video = name => ", {\"url\": \"" + content.url + "/videos/" + name + "\", \"version\": 1, \"size\": 1}";
			content.Publish(1, 1, video("missing.mp4") + video(".."));
			content.Start();
			Assert.True(RunUntil(() => Visible("DownloadButton")));
			Assert.StartsWith("Es sind neue Inhalte verfügbar", status.text);
			Assert.EndsWith("(79.5MB)", status.text);
			Run("press download");
			// Waits until the bar is more than half full and the status reports progress against
			// the 79.5MB total.
			Assert.True(RunUntil(() => progressBar.fillAmount > 0.5f && status.text.Contains("/79.5MB")));
			Assert.True(RunUntil(StartSceneLoaded));
			Assert.True(File.Exists(Path.Combine(content.folder, "poster.mp4")));
			Assert.False(File.Exists(Path.Combine(content.folder, "missing.mp4")));
			// `GetInt` returns 0 when no key is stored, so the ".." video was never recorded,
			// while the house bundle holds version 1.
			Assert.Equal(0, PlayerPrefs.GetInt(content.url + "/videos/.."));
			Assert.Equal(1, PlayerPrefs.GetInt(content.url + "/bundles/house"));
			Assert.True(Application.CanStreamedLevelBeLoaded("Garden"));
			content.Start(again: true);
			Assert.True(RunUntil(() => Visible("DownloadButton")));
		}
	}

	[Fact]
	public void WithoutContentTargetsShowTheDownloadInformationAndTheLinkOpens() {
		using (Content content = new()) {
			// The "skip" start requests no bundles, so the targets have no content to open.
			content.Start("skip");
			Assert.Equal(0, content.bundleRequests);
			Run("see house");
			Run("see tour");
			Engine.Run(0.5f);
			Assert.True(Visible("DownloadInformation house") && Visible("DownloadInformation tour"));
			Assert.Equal(1, SceneManager.sceneCount);
			Assert.False(Visible("FullscreenVideo"));

			StringWriter output = new();
			// The previous writer is put back right after the command, so only the opened link's
			// output is captured.
			TextWriter console = Console.Out;
			Console.SetOut(output);
			Run("open https://example.com/expose");
			Console.SetOut(console);
			Assert.Contains("https://example.com/expose", output.ToString());
		}
	}

	// hideScene and showScene: only the loaded scene; hideID 0 the object, 1 renderers and colliders.
	[Fact]
	public void TargetsLoadHangShowHideSwitchAndUnloadTheirScenes() {
		using (Content content = new()) {
			content.Start("download");
			Run("see house");
			Assert.True(RunUntil(() => Shown("House")));
			Engine.Run(0.5f);
			Assert.Equal(2, SceneManager.sceneCount);
			GameObject house = contents["House"];
			// The house content hangs two levels below its target's transform.
			Assert.Same(targets["house"].transform, house.transform.parent.parent);
			LoadSceneHandler.Instance.hideScene("Garden", 0);
			// Garden is not loaded and 2 is neither ID, so neither call hides House.
			LoadSceneHandler.Instance.hideScene("House", 2);
			Assert.True(Shown("House"));
			LoadSceneHandler.Instance.hideScene("House", 0);
			// ID 1 touches only renderers and colliders, so the object hidden with ID 0 stays
			// inactive until `showScene` with 0.
			LoadSceneHandler.Instance.showScene("House", 1);
			Assert.False(house.activeInHierarchy);
			LoadSceneHandler.Instance.showScene("House", 0);

			Run("lose house");
			Assert.True(!Shown("House") && !house.GetComponent<Collider>().enabled);
			Run("see house");
			Assert.True(Shown("House") && house.GetComponent<Collider>().enabled);
			// A renderer disabled by hand stays off after a lose and see, but the collider is
			// re-enabled.
			house.GetComponent<Renderer>().enabled = false;
			Run("lose house");
			Run("see house");
			Assert.True(!Shown("House") && house.GetComponent<Collider>().enabled);
			Run("lose house");
			Run("see garden");
			Assert.True(RunUntil(() => Visible("LoadingProgress")));
			Assert.True(RunUntil(() => Shown("Garden") && !Visible("LoadingProgress")));
			Assert.False(SceneManager.GetSceneByName("House").isLoaded);
			// Switching to Garden unloads House and returns the house target to the root objects
			// of the AR main scene.
			Assert.Contains(targets["house"], SceneManager.GetSceneByName(ARMain).GetRootGameObjects());
			Assert.Same(targets["garden"].transform, contents["Garden"].transform.parent.parent);

			Run("lose garden");
			Assert.True(!contents["Garden"].activeInHierarchy && contents["Garden"].GetComponent<Renderer>().enabled);
			Run("see film");
			Assert.True(RunUntil(() => !SceneManager.GetSceneByName("Garden").isLoaded));
		}
	}

	[Fact]
	public void AtTheEndVideosCloseCloseAndSetActiveOrReplay() {
		using (Content content = new()) {
			content.Start("download");
			Run("see film");
			Assert.True(RunUntil(() => Is(PLAYING)));
			Run("lose film");
			Assert.True(RunUntil(() => !Visible("FullscreenVideo"), 9));
			Run("see tour");
			Assert.True(RunUntil(() => Visible("FullscreenVideo"), 3));
			Assert.True(RunUntil(() => Visible("TourEnd") && !Visible("FullscreenVideo"), 5));

			Run("lose tour");
			Run("see panorama");
			// The panorama must play past 5.5 s in landscape; a seek position under 500 within the
			// next second shows it replayed from the start.
			Assert.True(RunUntil(() => Is(PLAYING) && Player().GetSeekPosition() > 5500, 10));
			Assert.Equal(ScreenOrientation.LandscapeLeft, Screen.orientation);
			Assert.True(RunUntil(() => Is(PLAYING) && Player().GetSeekPosition() < 500, 1));
			Run("tap 900 900");
			Run("press close");
			Assert.True(RunUntil(() => Screen.orientation == ScreenOrientation.AutoRotation && !Visible("panoramaScreen"), 1));
		}
	}

	// A file the player can't read has no duration; closing it works all the same.
	[Fact]
	public void ControlsShowHideAndPlayPauseSeekAndClose() {
		using (Content content = new()) {
			// A one-byte tour file gives the player nothing readable, which later leads to the
			// ERROR state.
			content.files["/videos/tour.mp4"] = new byte[1];
			content.Start("download");
			Run("see film");
			Assert.True(RunUntil(() => Is(PLAYING)));
			Assert.True(Visible("FullscreenVideo") && Visible("FilmInfo") && !Visible("Menu"));
			Run("lose film");
			Assert.False(Visible("FilmInfo"));

			Run("tap 540 1500");
			Run("wait 1");
			Assert.Equal("0:08", VideoHandler.Instance.durationTimeText.text);
			Assert.Equal("0:01", VideoHandler.Instance.currentTimeText.text);
			Run("tap 540 100");
			Assert.True(Visible("VideoControls"));
			Run("tap 540 1500");
			Assert.False(Visible("VideoControls"));
			Run("tap 540 1500");
			// Controls are still visible at 4.5 s and gone by 5.1 s.
			Engine.Run(4.5f);
			Assert.True(Visible("VideoControls"));
			Engine.Run(0.6f);
			Assert.False(Visible("VideoControls"));

			Run("tap 540 1500");
			Run("press playpause");
			Assert.True(Is(PAUSED) && Visible("PlayButton"));
			Run("press playpause");
			Assert.True(Is(PLAYING) && Visible("PauseButton"));
			Run("drag 0.9");
			// 0.9 of the 0:08 duration is about 7.2 s, hence 7200 to 7300 ms.
			Assert.InRange(Player().GetSeekPosition(), 7200, 7300);
			// After the end, before the Close end action runs, a drag plays on from there.
			Assert.True(RunUntil(() => Is(END), 1));
			Run("drag 0.25");
			Engine.Run(0.1f);
			Assert.True(Is(PLAYING));
			// 0.25 × 8 s = 2000 ms, plus up to 0.1 s of playback.
			Assert.InRange(Player().GetSeekPosition(), 2000, 2200);
			Run("press close");
			Assert.True(RunUntil(() => !Visible("FullscreenVideo"), 1));

			Run("see tour");
			Assert.True(RunUntil(() => Is(ERROR), 3));
			Run("lose tour");
			Run("tap 540 1500");
			Run("press close");
			Assert.True(RunUntil(() => !Visible("FullscreenVideo"), 1));
		}
	}

	// No second video while one loads, plays, is held by Stop at its end, closes, or for 2 s of Wait.
	[Fact]
	public void AVideoOnItsTargetPausesAndGuardsKeepASecondVideoFromStarting() {
		using (Content content = new()) {
			content.Start("download");
			Run("see poster");
			Run("see film");
			Engine.Run(0.5f);
			// While the poster video plays on its target, "see film" opens no second video.
			Assert.True(Is(PLAYING) && Visible("posterScreen"));
			Run("lose film");
			Run("lose poster");
			int position = Player().GetSeekPosition();
			Engine.Run(0.5f);
			Assert.True(Is(PAUSED) && Player().GetSeekPosition() == position);
			Run("see poster");
			Assert.True(Is(PLAYING));
			Assert.InRange(Player().GetSeekPosition(), position, position + 100);

			Run("see film");
			// The poster video reaches its end within 6 s; Stop then holds it there, so the film
			// still does not open.
			Assert.True(RunUntil(() => Visible("FullscreenVideo") || Is(END), 6));
			Engine.Run(1);
			Assert.True(Is(END) && Visible("posterScreen") && !Visible("FullscreenVideo"));
			// No controls on a target: what the close button calls.
			Run("lose poster");
			VideoHandler.Instance.closeVideoPlayer();
			// For 1.5 s after closing, the 2 s Wait guard keeps the film from opening; it appears
			// within the next second because its target is still seen.
			Engine.Run(1.5f);
			Assert.False(Visible("posterScreen") || Visible("FullscreenVideo"));
			Assert.True(RunUntil(() => Visible("FullscreenVideo"), 1));
		}
	}
}
