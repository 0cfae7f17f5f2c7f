// Stands in for the Input.Touches gesture plug-in: the host's input raises its drag and swipe events.
using UnityEngine;

public class DragInfo
{
	public Vector2 delta;
}

public class SwipeInfo
{
	public Vector2 direction;
	public float angle;	// degrees, 0..360 counter-clockwise from +x
}

public class Gesture
{
	public delegate void DraggingHandler (DragInfo dragInfo);
	public delegate void SwipeEndHandler (SwipeInfo swipeInfo);

	public static event DraggingHandler onDraggingE;
	public static event SwipeEndHandler onSwipeEndE;

	// Host: a finger dragged by delta (pixels) this frame.
	public static void HostDrag (Vector2 delta)
	{
		if (onDraggingE != null) onDraggingE(new DragInfo { delta = delta });
	}

	// Host: a swipe ended, going in direction.
	public static void HostSwipe (Vector2 direction)
	{
		float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
		if (angle < 0f) angle += 360f;
		if (onSwipeEndE != null) onSwipeEndE(new SwipeInfo { direction = direction, angle = angle });
	}
}
