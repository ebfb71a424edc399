// The host's input and output: it turns typed commands into frames, touches, tracking and button
// presses, and prints what the phone's screen shows.
using System;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

public static class Commands
{
    public const string Usage = "commands: wait SECONDS | see TARGET | lose TARGET | tap X Y | press download|skip|close|playpause | drag FRACTION | open URL | screen";

    /// <summary>
    /// Runs one command, then one frame.
    /// </summary>
    public static void Run(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string command = words.Length > 0 ? words[0] : string.Empty;
        try
        {
            if (command == "wait")
                Engine.Run(float.Parse(words[1]));
            else if (command == "see" || command == "lose")
                Track(words[1], command == "see");
            else if (command == "tap")
                Engine.Touch(float.Parse(words[1]), float.Parse(words[2]));
            else if (command == "press")
                Press(words[1]);
            else if (command == "drag")
                Drag(float.Parse(words[1]));
            else if (command == "open" && Visible(Scenes.linkButton))
                SceneHandler.Instance.openURL(words[1]);
            else if (command == "open")
                Console.WriteLine("the link button is not on the screen");
            else if (command == "screen")
                Console.WriteLine(Describe());
            else
                Console.WriteLine(Usage);
        }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
        {
            Console.WriteLine(Usage);
        }
        Engine.Frame();
    }

    static bool Visible(GameObject gameObject)
    {
        return gameObject != null && gameObject.activeInHierarchy;
    }

    /// <summary>
    /// The camera finds or loses an image target: its renderer goes on or off.
    /// </summary>
    static void Track(string name, bool seen)
    {
        if (Scenes.targets.ContainsKey(name))
            Scenes.targets[name].GetComponent<Renderer>().enabled = seen;
        else
            Console.WriteLine("targets: " + string.Join(", ", Scenes.targets.Keys));
    }

    static void Press(string name)
    {
        foreach (var (buttonName, button, onClick) in Scenes.buttons)
        {
            if (buttonName == name && Visible(button))
            {
                onClick();
                return;
            }
        }
        Console.WriteLine("no " + name + " button on the screen");
    }

    /// <summary>
    /// Holds the time slider, moves it to the fraction and lets go.
    /// </summary>
    static void Drag(float fraction)
    {
        if (VideoHandler.Instance == null || !Visible(VideoHandler.Instance.timeSlider.gameObject))
        {
            Console.WriteLine("the time slider is not on the screen");
            return;
        }
        TimeSliderEvent handle = VideoHandler.Instance.timeSlider.GetComponent<TimeSliderEvent>();
        handle.OnPointerDown(new PointerEventData());
        VideoHandler.Instance.timeSlider.value = fraction;
        handle.OnPointerUp(new PointerEventData());
    }

    public static string Describe()
    {
        StringBuilder screen = new StringBuilder();
        if (Visible(Scenes.status.gameObject) && Scenes.status.text != string.Empty)
            screen.AppendLine("status: " + Scenes.status.text);
        if (Visible(Scenes.progressBarObject))
            screen.AppendLine("progress: " + Math.Round(Scenes.progressBar.fillAmount * 100) + "%");
        screen.AppendLine("visible: " + string.Join(", ", Scenes.panels.Where(Visible).Select(p => p.name)));
        screen.AppendLine("orientation: " + UnityEngine.Screen.orientation);
        for (int i = 0; i < SceneManager.sceneCount; i++)
        {
            Scene scene = SceneManager.GetSceneAt(i);
            screen.Append("scene " + scene.name + (scene.isLoaded ? string.Empty : " (loading)"));
            if (scene.isLoaded && Scenes.contents.ContainsKey(scene.name))
                screen.Append(": " + PathOf(Scenes.contents[scene.name].transform) + (Shows(Scenes.contents[scene.name]) ? ", shown" : ", hidden"));
            screen.AppendLine();
        }
        if (VideoHandler.Instance != null && Visible(VideoHandler.Instance.gameObject) && VideoHandler.Instance.getCurrentPlayer() != null)
        {
            MediaPlayerCtrl player = VideoHandler.Instance.getCurrentPlayer();
            screen.AppendLine("video " + VideoHandler.Instance.currentVideo + ": " + player.GetCurrentState() + " at " + player.GetSeekPosition() / 1000f + " of " + player.GetDuration() / 1000f + " s");
        }
        if (VideoHandler.Instance != null && Visible(VideoHandler.Instance.videoControls))
            screen.AppendLine("time: " + VideoHandler.Instance.currentTimeText.text + " / " + VideoHandler.Instance.durationTimeText.text);
        return screen.ToString().TrimEnd();
    }

    public static bool Shows(GameObject content)
    {
        return content.activeInHierarchy && content.GetComponent<Renderer>().enabled;
    }

    static string PathOf(Transform transform)
    {
        return transform.parent == null ? transform.gameObject.name : PathOf(transform.parent) + "/" + transform.gameObject.name;
    }
}
