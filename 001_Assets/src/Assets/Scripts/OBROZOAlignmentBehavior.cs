/*
 * Places this object against screen edges when it is enabled, with optional shrinking or
 * stretching first, and animates it in or out by sliding, bouncing, zooming or rotating through
 * OBROZOTween. basePos holds the resting position: Awake captures it, edge alignment in OnEnable
 * overwrites it, and it is restored before alignment and before animating in when
 * resetPositionOnEnable is set. The same easeIn flags, speed and delay drive both directions.
 * AnimationTime adds speed and delay, and MaxAnimationTime takes the largest of these over an
 * object's hierarchy.
 */
using UnityEngine;

public class OBROZOAlignmentBehavior : MonoBehaviour
{
    public bool stretchToFit = false;
    public bool stretchToFixX = false;
    public bool shinkToFit = false;
    public bool alignTop = false;
    public bool alignBottom = false;
    public bool alignLeft = false;
    public bool alignRight = false;
    public float marginTopBottom = 0.0f;
    public float marginLeftRight = 0.0f;
    public bool easeInTop = false;
    public bool easeInBottom = false;
    public bool easeInLeft = false;
    public bool easeInRight = false;
    public bool easeInZoom = false;
    public float easeInZoomScale = 0.2f;
    public float easeInSpeed = 0.8f;
    public float easeInDelay = 0f;
    public bool easeUseBounce = false;
    public bool rotateIn = false;
    public float rotateInDegrees = 720.0f;
    public bool reverseOut = false;
    public bool resetPositionOnEnable = false;

    public Vector3 basePos;

    /// <summary>
    /// Scans gObj and its descendants, since GetComponentsInChildren includes the object itself.
    /// Example: components with 0.8+0 and 0.5+0.5 give 1.0. With no component found the result
    /// stays 0.
    /// </summary>
    public static float MaxAnimationTime( GameObject gObj ) {
        float time = 0;

        foreach( OBROZOAlignmentBehavior align in gObj.GetComponentsInChildren<OBROZOAlignmentBehavior>() ) {
            time = Mathf.Max( time, align.AnimationTime() );
        }

        return time;
    }

    /// <summary>
    /// Delay plus duration, e.g. the defaults give 0.8 + 0 = 0.8 seconds.
    /// </summary>
    public float AnimationTime() {
        return easeInSpeed + easeInDelay;
    }

    void Awake() {
        // Records the position placed in the scene before any alignment, so the reset in OnEnable
        // has a reference.
        basePos = gameObject.transform.position;
    }

    void OnEnable() {
        string hAlignment = null;
        string vAlignment = null;

        Vector2 pos = new Vector3( 0, 0, 0 );

        // Sizing runs before the reset and alignment, so edge alignment is computed on the already
        // resized object.
        if( shinkToFit ) {
            OBROZOTween.ShrinkToFit( gameObject );
        }

        if( stretchToFit || stretchToFixX ) {
            OBROZOTween.StretchToFit( gameObject, stretchToFixX );
        }

        if( resetPositionOnEnable ) {
            gameObject.transform.position = basePos;
        }

        // Top wins over bottom and left wins over right when both are set. An axis with neither
        // flag passes null to edgeAlignment. Z is kept from the current transform, and basePos is
        // updated so later resets return to the aligned spot.
        if( alignTop || alignBottom || alignLeft || alignRight ) {
            vAlignment = alignTop ? "top" : ( alignBottom ? "bottom" : null );
            hAlignment = alignLeft ? "left" : ( alignRight ? "right" : null );
            pos = (Vector2)OBROZOTween.edgeAlignment( gameObject, vAlignment, hAlignment, marginTopBottom, marginLeftRight );
            gameObject.transform.position = new Vector3( pos.x, pos.y, gameObject.transform.position.z );
            basePos = gameObject.transform.position;
        }
    }

    void OBROZOAnimateIn() {
        // Same priority as alignment: top over bottom, left over right.
        string vAlignment = easeInTop ? "top" : ( easeInBottom ? "bottom" : null );
        string hAlignment = easeInLeft ? "left" : ( easeInRight ? "right" : null );

        if( resetPositionOnEnable ) {
            gameObject.transform.position = basePos;
        }

        // A slide runs only when at least one axis is set. Zoom and rotate are independent and can
        // stack with the slide, all sharing speed and delay.
        if( hAlignment != null || vAlignment != null ) {
            if( easeUseBounce ) {
                OBROZOTween.BounceIn( gameObject, vAlignment, hAlignment, easeInSpeed, easeInDelay );
            } else {
                OBROZOTween.EaseIn( gameObject, vAlignment, hAlignment, easeInSpeed, easeInDelay, LeanTweenType.easeOutCubic );
            }
        }

        if( easeInZoom ) {
            OBROZOTween.ZoomIn( gameObject, easeInZoomScale, easeInSpeed, easeInDelay );
        }

        if( rotateIn ) {
            OBROZOTween.RotateIn( gameObject, rotateInDegrees, easeInSpeed, easeInDelay );
        }
    }

    void OBROZOAnimateOut() {
        // Reuses the easeIn flags. With reverseOut each set direction is swapped and null stays
        // null. Example: easeInLeft plus reverseOut sends "right" to EaseOut.
        string vAlignment = easeInTop ? "top" : ( easeInBottom ? "bottom" : null );
        string hAlignment = easeInLeft ? "left" : ( easeInRight ? "right" : null );

        if( reverseOut ) {
            if( hAlignment == "left" ) {
                hAlignment = "right";
            } else if( hAlignment == "right" ) {
                hAlignment = "left";
            }
            if( vAlignment == "top" ) {
                vAlignment = "bottom";
            } else if( vAlignment == "bottom" ) {
                vAlignment = "top";
            }
        }

        if( hAlignment != null || vAlignment != null ) {
            if( easeUseBounce ) {
                OBROZOTween.BounceOut( gameObject, vAlignment, hAlignment, easeInSpeed, easeInDelay );
            } else {
                OBROZOTween.EaseOut( gameObject, vAlignment, hAlignment, easeInSpeed, easeInDelay, LeanTweenType.easeOutCubic );
            }
        }

        if( easeInZoom ) {
            OBROZOTween.ZoomOut( gameObject, easeInZoomScale, easeInSpeed, easeInDelay );
        }

        if( rotateIn ) {
            // Rotating out reuses RotateIn with the angle negated, e.g. 720 becomes -720.
            OBROZOTween.RotateIn( gameObject, -rotateInDegrees, easeInSpeed, easeInDelay );
        }
    }
}
