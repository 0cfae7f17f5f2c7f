/*
 * Pairs two flame particle emitters at the rear wheels and turns their emission on or off together
 * through a single enabled flag.
 */
using UnityEngine;

public class FireyTracks : MonoBehaviour
{
    public ParticleSystem left_track;
    public ParticleSystem right_track;

    public void init( float rear_wheel_base, float rear_wheel_base_width )
    {
        left_track.gameObject.transform.localPosition = new Vector3( -rear_wheel_base_width, rear_wheel_base, 0f );
        right_track.gameObject.transform.localPosition = new Vector3( rear_wheel_base_width, rear_wheel_base, 0f );
        
        enabled = false;
    }
    
    /// <summary>
    /// Hides MonoBehaviour.enabled: reading reports only the left emitter, while writing sets both.
    /// </summary>
    public new bool enabled
    {
        get
        {
            return left_track.enableEmission;
        }
        set
        {
            left_track.enableEmission = value;
            right_track.enableEmission = value;
        }
    }
}
