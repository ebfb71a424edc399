using System;
using System.IO;
using System.Text;
using UnityEngine;
using Xunit;

public class VideoTests
{
    static MediaPlayerCtrl Player()
    {
        return VideoHandler.Instance.getCurrentPlayer();
    }

    static bool Playing()
    {
        return Player() != null && Player().GetCurrentState() == MediaPlayerCtrl.MEDIAPLAYER_STATE.PLAYING;
    }

    [Fact]
    public void AFullscreenVideoPlaysWithItsObjectsHiddenOrShown()
    {
        using (Content content = new Content())
        {
            content.StartDownloaded();
            Commands.Run("see film");
            Assert.True(Content.RunUntil(Playing));

            Assert.True(Content.Visible("FullscreenVideo") && Content.Visible("FilmInfo"));
            Assert.False(Content.Visible("Menu"));
            Assert.Equal("film.mp4", VideoHandler.Instance.currentVideo);
            Assert.Equal(7000, Player().GetDuration());
            Commands.Run("lose film");
            Assert.False(Content.Visible("FilmInfo"));
            Assert.True(Playing());
        }
    }

    [Fact]
    public void APanoramaPlaysOnItsMaterialInLandscapeUntilClosed()
    {
        using (Content content = new Content())
        {
            content.StartDownloaded();
            Commands.Run("see panorama");
            Assert.True(Content.RunUntil(Playing));
            Assert.True(Content.Visible("PanoramaSphere"));
            Assert.Equal(ScreenOrientation.LandscapeLeft, UnityEngine.Screen.orientation);
            Assert.False(Content.Visible("FullscreenVideo"));

            Commands.Run("lose panorama");
            Commands.Run("tap 900 900");
            Commands.Run("press close");

            Assert.True(Content.RunUntil(() => !Content.Visible("PanoramaSphere")));
            Assert.True(Content.RunUntil(() => UnityEngine.Screen.orientation == ScreenOrientation.AutoRotation));
            Assert.True(Content.Visible("Menu"));
        }
    }

    [Fact]
    public void AVideoOnItsTargetPausesWhenLostAndGoesOnWhenSeen()
    {
        using (Content content = new Content())
        {
            content.StartDownloaded();
            Commands.Run("see poster");
            Assert.True(Content.RunUntil(Playing));
            Engine.Run(0.5f);
            Assert.True(Content.Visible("PosterScreen"));

            Commands.Run("lose poster");
            int position = Player().GetSeekPosition();
            Engine.Run(0.5f);
            Assert.Equal(MediaPlayerCtrl.MEDIAPLAYER_STATE.PAUSED, Player().GetCurrentState());
            Assert.Equal(position, Player().GetSeekPosition());

            Commands.Run("see poster");
            Assert.True(Playing());
            Assert.InRange(Player().GetSeekPosition(), position, position + 100);
        }
    }

    [Fact]
    public void AMissingVideoShowsTheDownloadInformation()
    {
        using (Content content = new Content())
        {
            content.StartDownloaded();
            File.Delete(Path.Combine(content.folder, "tour.mp4"));
            Commands.Run("see tour");
            Engine.Run(0.5f);

            Assert.True(Content.Visible("DownloadInformation tour"));
            Assert.False(Content.Visible("FullscreenVideo"));
        }
    }

    /// <summary>
    /// Close and CloseAndSetActive close at the end; then no video starts for the 2 s of Wait, and
    /// after it a target still seen starts again. Replay starts again at the end.
    /// </summary>
    [Fact]
    public void AtTheEndVideosCloseOrReplay()
    {
        using (Content content = new Content(1000))
        {
            content.StartDownloaded();
            Commands.Run("see film");
            Assert.True(Content.RunUntil(Playing));
            Assert.True(Content.RunUntil(() => !Content.Visible("FullscreenVideo"), 3));
            Engine.Run(1.5f);
            Assert.False(Content.Visible("FullscreenVideo"));
            Assert.True(Content.RunUntil(() => Content.Visible("FullscreenVideo"), 1));

            Commands.Run("lose film");
            Assert.True(Content.RunUntil(() => !Content.Visible("FullscreenVideo"), 3));
            Commands.Run("see tour");
            Assert.True(Content.RunUntil(() => Content.Visible("FullscreenVideo"), 3));
            Assert.True(Content.RunUntil(() => Content.Visible("TourEnd") && !Content.Visible("FullscreenVideo"), 3));

            Commands.Run("lose tour");
            Commands.Run("see panorama");
            Assert.True(Content.RunUntil(() => Playing() && Player().GetSeekPosition() > 1500, 5));
            Assert.True(Content.RunUntil(() => Playing() && Player().GetSeekPosition() < 500, 2));
            Assert.True(Content.Visible("PanoramaSphere"));
        }
    }

    /// <summary>
    /// A second video starts neither while one is loading or playing, nor after the end of one that
    /// Stop holds, nor while it closes and for the 2 s of Wait after.
    /// </summary>
    [Fact]
    public void GuardsKeepASecondVideoFromStarting()
    {
        using (Content content = new Content())
        {
            content.StartDownloaded();
            Commands.Run("see poster");
            Commands.Run("see film");
            bool fullscreen = false;
            Assert.True(Content.RunUntil(() =>
            {
                fullscreen |= Content.Visible("FullscreenVideo");
                return Player().GetCurrentState() == MediaPlayerCtrl.MEDIAPLAYER_STATE.END;
            }, 4));
            Engine.Run(1);
            Assert.False(fullscreen || Content.Visible("FullscreenVideo"));
            Assert.Equal(MediaPlayerCtrl.MEDIAPLAYER_STATE.END, Player().GetCurrentState());
            Assert.True(Content.Visible("PosterScreen"));

            // A video on its target has no controls: what the close button calls.
            Commands.Run("lose poster");
            VideoHandler.Instance.closeVideoPlayer();
            Engine.Run(1.5f);
            Assert.False(Content.Visible("PosterScreen") || Content.Visible("FullscreenVideo"));
            Assert.True(Content.RunUntil(() => Content.Visible("FullscreenVideo"), 1));
        }
    }

    [Fact]
    public void ControlsShowOnATapAndHideOnATapAboveTheLowerQuarterOrAfter5Seconds()
    {
        using (Content content = new Content())
        {
            content.StartDownloaded();
            Commands.Run("see film");
            Assert.True(Content.RunUntil(Playing));
            Commands.Run("tap 540 1500");
            Commands.Run("wait 1");
            Assert.True(Content.Visible("VideoControls"));
            Assert.Equal("0:07", VideoHandler.Instance.durationTimeText.text);
            Assert.Equal("0:01", VideoHandler.Instance.currentTimeText.text);

            Commands.Run("tap 540 100");
            Assert.True(Content.Visible("VideoControls"));
            Commands.Run("tap 540 1500");
            Assert.False(Content.Visible("VideoControls"));

            Commands.Run("tap 540 1500");
            Engine.Run(4.5f);
            Assert.True(Content.Visible("VideoControls"));
            Engine.Run(0.6f);
            Assert.False(Content.Visible("VideoControls"));
        }
    }

    [Fact]
    public void ControlsPausePlaySeekAndClose()
    {
        using (Content content = new Content(2000))
        {
            content.StartDownloaded();
            Commands.Run("see film");
            Assert.True(Content.RunUntil(Playing));
            Commands.Run("lose film");
            Commands.Run("tap 540 1500");

            Commands.Run("press playpause");
            Assert.Equal(MediaPlayerCtrl.MEDIAPLAYER_STATE.PAUSED, Player().GetCurrentState());
            Assert.True(Content.Visible("PlayButton") && !Content.Visible("PauseButton"));
            Commands.Run("press playpause");
            Assert.True(Playing() && Content.Visible("PauseButton"));

            Commands.Run("drag 0.5");
            Assert.InRange(Player().GetSeekPosition(), 1000, 1100);

            // After the end, before the Close end action runs, a drag plays on from there.
            Assert.True(Content.RunUntil(() => Player().GetCurrentState() == MediaPlayerCtrl.MEDIAPLAYER_STATE.END, 2));
            Commands.Run("drag 0.25");
            Engine.Run(0.1f);
            Assert.True(Playing());
            Assert.InRange(Player().GetSeekPosition(), 500, 700);

            Commands.Run("press close");
            Assert.True(Content.RunUntil(() => !Content.Visible("FullscreenVideo"), 1));
        }
    }

    /// <summary>
    /// A video file the player can't read has no duration; closing it must work all the same.
    /// </summary>
    [Fact]
    public void AVideoWithoutDurationCanBeClosed()
    {
        using (Content content = new Content())
        {
            content.files["/videos/film.mp4"] = Encoding.UTF8.GetBytes("not a video");
            content.StartDownloaded();
            Commands.Run("see film");
            Assert.True(Content.RunUntil(() => Player() != null && Player().GetCurrentState() == MediaPlayerCtrl.MEDIAPLAYER_STATE.ERROR));
            Commands.Run("lose film");
            Commands.Run("tap 540 1500");
            Commands.Run("press close");

            Assert.True(Content.RunUntil(() => !Content.Visible("FullscreenVideo"), 1));
        }
    }

    [Fact]
    public void TheLinkButtonOpensItsUrl()
    {
        using (Content content = new Content())
        {
            content.StartSkipped();
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                Commands.Run("open https://example.com/expose");
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("https://example.com/expose", output.ToString());
        }
    }
}
