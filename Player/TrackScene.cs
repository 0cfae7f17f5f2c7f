using UnityEngine;

// The "track" scene: the race.
public static class TrackScene
{
	public static void Build()
	{
	}
}
