/*
 * Stores an obstacle type on a game object as data that other code can read.
 */
using UnityEngine;

public class TrackObstacleType : MonoBehaviour
{
    public track.ObstacleManager.ObstacleType type;
}
