// Stand-in for the Easy Movie Texture video plug-in: it decodes nothing, reads the MP4 header's duration.
using System.Text;
using UnityEngine;
using static System.Buffers.Binary.BinaryPrimitives;

public class MediaPlayerCtrl : MonoBehaviour {
	public enum MEDIAPLAYER_STATE { NOT_READY, READY, END, PLAYING, PAUSED, STOPPED, ERROR }

	public GameObject[] m_TargetMaterial;
	MEDIAPLAYER_STATE state;
	string fileToLoad;
	int duration;
	float position;

	// The file is read at the player's next frame; until then the state is NOT_READY.
	public void Load(string strFileName) {
		fileToLoad = strFileName.Replace("file://", string.Empty);
		state = MEDIAPLAYER_STATE.NOT_READY;
		duration = 0;
		position = 0;
	}

	void Update() {
		if (fileToLoad != null) {
			duration = readDuration(fileToLoad);
			state = duration < 0 ? MEDIAPLAYER_STATE.ERROR : MEDIAPLAYER_STATE.READY;
			duration = Math.Max(duration, 0);
			fileToLoad = null;
		} else if (state == MEDIAPLAYER_STATE.PLAYING) {
			position = Math.Min(position + Time.deltaTime * 1000, duration);
			if (position == duration)
				state = MEDIAPLAYER_STATE.END;
		}
	}

	// Plays on from READY, PAUSED or STOPPED; from END it starts again at 0.
	public void Play() {
		if (state == MEDIAPLAYER_STATE.END)
			position = 0;
		if (state != MEDIAPLAYER_STATE.NOT_READY && state != MEDIAPLAYER_STATE.ERROR)
			state = MEDIAPLAYER_STATE.PLAYING;
	}

	public void Pause() {
		if (state == MEDIAPLAYER_STATE.PLAYING)
			state = MEDIAPLAYER_STATE.PAUSED;
	}

	public void Stop() {
		fileToLoad = null;
		state = MEDIAPLAYER_STATE.STOPPED;
	}

	public void SeekTo(int iSeek) => position = Math.Clamp(iSeek, 0, duration);

	public int GetSeekPosition() => (int)position;

	public int GetDuration() => duration;

	public MEDIAPLAYER_STATE GetCurrentState() => state;

	// Milliseconds, or -1: in the mvhd box (version 0) timescale and duration follow 16 bytes.
	static int readDuration(string path) {
		byte[] data = File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
		int at = data.AsSpan().IndexOf(Encoding.ASCII.GetBytes("mvhd")) + 16;
		if (at < 16 || at + 8 > data.Length || data[at - 12] != 0 || ReadUInt32BigEndian(data.AsSpan(at)) == 0)
			return -1;
		return (int)(ReadUInt32BigEndian(data.AsSpan(at + 4)) * 1000L / ReadUInt32BigEndian(data.AsSpan(at)));
	}
}
