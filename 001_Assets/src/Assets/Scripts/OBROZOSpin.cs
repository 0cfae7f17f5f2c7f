/*
 * Turns the object around its local z axis in steps of stepSize degrees, at most once every
 * stepInterval seconds.
 */
using UnityEngine;

public class OBROZOSpin : MonoBehaviour
{
    public bool spin = true;
    public float stepSize = 30.0f;
    public float stepInterval = 0.05f;
    private float nextStepTime;

    void Update() {
        if( spin && Time.time >= nextStepTime ) {
            Vector3 angles = transform.localEulerAngles;
            // The modulo keeps the angle between -360 and 360. For example, 10 - 30 gives -20.
            angles.z = ( angles.z - stepSize ) % 360;
            transform.localEulerAngles = angles;
            nextStepTime = Time.time + stepInterval;
        }
    }
}
