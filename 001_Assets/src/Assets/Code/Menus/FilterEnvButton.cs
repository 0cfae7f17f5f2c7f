/*
 * Holds only the track environment value for one button, set per instance.
 */
using UnityEngine;

public class FilterEnvButton : MonoBehaviour {
	public TrackResourceManager.Environment environment;
}
