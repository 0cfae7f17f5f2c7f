/*
 * Reports each 2D trigger entry to the assigned callback, with this obstacle's type and object.
 */
using UnityEngine;

public class TrackObstacleTriggerBehaviour : MonoBehaviour
{
    public track.ObstacleManager.ObstacleType obstacle_type;
    public track.ObstacleManager.ColliderCallback callback;

    void OnTriggerEnter2D(Collider2D collider) {
        // The callback must be assigned before any trigger fires.
        callback(obstacle_type, gameObject, collider);
    }
}
