// Stand-in for the analytics tracker (GoogleTracker): it sends nothing and prints each event.
using UnityEngine;

public class GoogleTracker : MonoBehaviour {
	public static GoogleTracker Instance;

	void Awake() {
		Instance = this;
	}

	public void trackEvent(string category, string action) {
		Debug.Log("event: " + category + ", " + action);
	}

	public void trackEvent(string category, string action, string label, long value) {
		Debug.Log("event: " + category + ", " + action + ", " + label + ", " + value);
	}
}
