// Stand-in for the Easy Movie Texture video plug-in (MediaPlayerCtrl). It decodes nothing: it reads
// the duration from the video file's MP4 header (the mvhd box) and moves the position on with the
// frames while it plays.
using System;
using System.IO;
using System.Text;
using UnityEngine;

public class MediaPlayerCtrl : MonoBehaviour
{
    public enum MEDIAPLAYER_STATE
    {
        NOT_READY,
        READY,
        END,
        PLAYING,
        PAUSED,
        STOPPED,
        ERROR
    }

    public GameObject[] m_TargetMaterial;

    MEDIAPLAYER_STATE state = MEDIAPLAYER_STATE.NOT_READY;
    string fileToLoad;
    int duration;
    float position;

    /// <summary>
    /// The file is read at the player's next frame; until then the state is NOT_READY.
    /// </summary>
    public void Load(string strFileName)
    {
        fileToLoad = strFileName.StartsWith("file://") ? strFileName.Substring("file://".Length) : strFileName;
        state = MEDIAPLAYER_STATE.NOT_READY;
        duration = 0;
        position = 0;
    }

    void Update()
    {
        if (fileToLoad != null)
        {
            duration = readDuration(fileToLoad);
            state = duration < 0 ? MEDIAPLAYER_STATE.ERROR : MEDIAPLAYER_STATE.READY;
            duration = Math.Max(duration, 0);
            fileToLoad = null;
        }
        else if (state == MEDIAPLAYER_STATE.PLAYING)
        {
            position += Time.deltaTime * 1000;
            if (position >= duration)
            {
                position = duration;
                state = MEDIAPLAYER_STATE.END;
            }
        }
    }

    /// <summary>
    /// Plays on from READY, PAUSED or STOPPED; from END it starts again at 0.
    /// </summary>
    public void Play()
    {
        if (state == MEDIAPLAYER_STATE.END)
            position = 0;
        if (state == MEDIAPLAYER_STATE.END || state == MEDIAPLAYER_STATE.READY || state == MEDIAPLAYER_STATE.PAUSED || state == MEDIAPLAYER_STATE.STOPPED)
            state = MEDIAPLAYER_STATE.PLAYING;
    }

    public void Pause()
    {
        if (state == MEDIAPLAYER_STATE.PLAYING)
            state = MEDIAPLAYER_STATE.PAUSED;
    }

    public void Stop()
    {
        fileToLoad = null;
        state = MEDIAPLAYER_STATE.STOPPED;
    }

    public void SeekTo(int iSeek)
    {
        position = Math.Clamp(iSeek, 0, duration);
    }

    public int GetSeekPosition()
    {
        return (int)position;
    }

    public int GetDuration()
    {
        return duration;
    }

    public MEDIAPLAYER_STATE GetCurrentState()
    {
        return state;
    }

    /// <summary>
    /// Milliseconds from the mvhd box inside the moov box, or -1 where the file can't be read.
    /// </summary>
    static int readDuration(string path)
    {
        if (!File.Exists(path))
            return -1;
        byte[] data = File.ReadAllBytes(path);
        int moovEnd, mvhdEnd = 0;
        int moov = findBox(data, 0, data.Length, "moov", out moovEnd);
        int mvhd = moov < 0 ? -1 : findBox(data, moov, moovEnd, "mvhd", out mvhdEnd);
        if (mvhd < 0)
            return -1;
        // Version 1 has 64-bit creation and modification times and a 64-bit duration.
        bool version1 = data[mvhd] == 1;
        int at = mvhd + (version1 ? 20 : 12);
        if (at + (version1 ? 12 : 8) > mvhdEnd)
            return -1;
        long timescale = readNumber(data, at, 4);
        long units = readNumber(data, at + 4, version1 ? 8 : 4);
        return timescale == 0 ? -1 : (int)(units * 1000 / timescale);
    }

    /// <summary>
    /// The start of the content of the first box of that type between start and end, or -1.
    /// </summary>
    static int findBox(byte[] data, int start, int end, string type, out int boxEnd)
    {
        boxEnd = -1;
        while (start + 8 <= end)
        {
            long size = readNumber(data, start, 4);
            if (size < 8 || start + size > end)
                return -1;
            if (Encoding.ASCII.GetString(data, start + 4, 4) == type)
            {
                boxEnd = start + (int)size;
                return start + 8;
            }
            start += (int)size;
        }
        return -1;
    }

    static long readNumber(byte[] data, int at, int count)
    {
        long number = 0;
        for (int i = 0; i < count; i++)
            number = (number << 8) | data[at + i];
        return number;
    }
}
