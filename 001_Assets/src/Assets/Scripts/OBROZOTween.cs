using UnityEngine;
using System.Collections.Generic;

// The OBROZO UI's layout and tween helpers: the main camera's view in world units, fitting and aligning objects to it
// (by their renderers' bounds), sliding, zooming and spinning objects in and out, and the tutorial's button looks.
public class OBROZOTween
{
    private const float emphasizeScale = 1.1f;
    private const float emphasizeTime = 0.5f;
    private static readonly Color darkenColor = new Color( 0.4f, 0.4f, 0.4f, 1f );

    private static Dictionary<GameObject, Vector3> baseScales = new Dictionary<GameObject, Vector3>();
    private static Dictionary<GameObject, int> emphasizeTweens = new Dictionary<GameObject, int>();

    public static Camera MainCamera() {
        return Camera.main;
    }

    // The world area the main camera shows (z = 0).
    public static Bounds MainCameraBounds() {
        Camera camera = MainCamera();
        Vector3 min = camera.ViewportToWorldPoint( new Vector3( 0f, 0f, 0f ) );
        Vector3 max = camera.ViewportToWorldPoint( new Vector3( 1f, 1f, 0f ) );
        min.z = 0f;
        max.z = 0f;
        Bounds bounds = new Bounds();
        bounds.SetMinMax( min, max );
        return bounds;
    }

    // The world bounds of an object's renderers and its children's; its position when it has none.
    public static Bounds getBounds( GameObject gObj ) {
        Bounds bounds = new Bounds( gObj.transform.position, Vector3.zero );
        bool first = true;
        foreach( Renderer renderer in gObj.GetComponentsInChildren<Renderer>() ) {
            if( first ) {
                bounds = renderer.bounds;
                first = false;
            } else {
                bounds.Encapsulate( renderer.bounds );
            }
        }
        return bounds;
    }

    // Scales an object down (keeping its aspect) until it fits in the camera's view.
    public static void ShrinkToFit( GameObject gObj ) {
        Bounds screen = MainCameraBounds();
        Bounds bounds = getBounds( gObj );
        float factor = Mathf.Min( screen.size.x / bounds.size.x, screen.size.y / bounds.size.y );
        if( factor < 1f ) {
            gObj.transform.localScale = gObj.transform.localScale * factor;
        }
    }

    // Scales an object to cover the camera's view: to its width keeping the aspect (fixX), or to both sides.
    public static void StretchToFit( GameObject gObj, bool fixX ) {
        Bounds screen = MainCameraBounds();
        Bounds bounds = getBounds( gObj );
        if( bounds.size.x <= 0f || bounds.size.y <= 0f ) {
            return;
        }
        Vector3 scale = gObj.transform.localScale;
        float factorX = screen.size.x / bounds.size.x;
        scale.x *= factorX;
        scale.y *= fixX ? factorX : screen.size.y / bounds.size.y;
        gObj.transform.localScale = scale;
    }

    // The position that puts the object's edges at the view's "top"/"bottom" and "left"/"right" edges, less the margins.
    public static Vector3 edgeAlignment( GameObject gObj, string vAlignment, string hAlignment, float marginTopBottom, float marginLeftRight ) {
        Bounds screen = MainCameraBounds();
        Bounds bounds = getBounds( gObj );
        Vector3 pos = gObj.transform.position;
        if( vAlignment == "top" ) {
            pos.y += screen.max.y - marginTopBottom - bounds.max.y;
        } else if( vAlignment == "bottom" ) {
            pos.y += screen.min.y + marginTopBottom - bounds.min.y;
        }
        if( hAlignment == "left" ) {
            pos.x += screen.min.x + marginLeftRight - bounds.min.x;
        } else if( hAlignment == "right" ) {
            pos.x += screen.max.x - marginLeftRight - bounds.max.x;
        }
        return pos;
    }

    // Slides an object from just outside the given edges to where it is now.
    public static void EaseIn( GameObject gObj, string vAlignment, string hAlignment, float speed, float delay = 0f, LeanTweenType ease = LeanTweenType.easeOutCubic ) {
        Vector3 target = gObj.transform.localPosition;
        gObj.transform.position = gObj.transform.position + OffscreenOffset( gObj, vAlignment, hAlignment );
        LeanTween.moveLocal( gObj, target, speed ).setDelay( delay ).setEase( ease );
    }

    // Slides an object from where it is to just outside the given edges.
    public static void EaseOut( GameObject gObj, string vAlignment, string hAlignment, float speed, float delay = 0f, LeanTweenType ease = LeanTweenType.easeOutCubic ) {
        Vector3 start = gObj.transform.localPosition;
        gObj.transform.position = gObj.transform.position + OffscreenOffset( gObj, vAlignment, hAlignment );
        Vector3 target = gObj.transform.localPosition;
        gObj.transform.localPosition = start;
        LeanTween.moveLocal( gObj, target, speed ).setDelay( delay ).setEase( ease );
    }

    public static void BounceIn( GameObject gObj, string vAlignment, string hAlignment, float speed, float delay = 0f ) {
        EaseIn( gObj, vAlignment, hAlignment, speed, delay, LeanTweenType.easeOutBounce );
    }

    public static void BounceOut( GameObject gObj, string vAlignment, string hAlignment, float speed, float delay = 0f ) {
        EaseOut( gObj, vAlignment, hAlignment, speed, delay, LeanTweenType.easeInBack );
    }

    // Grows an object from scale times its size to its size.
    public static void ZoomIn( GameObject gObj, float scale, float speed, float delay = 0f ) {
        Vector3 baseScale = BaseScale( gObj );
        gObj.transform.localScale = baseScale * scale;
        LeanTween.scale( gObj, baseScale, speed ).setDelay( delay ).setEase( LeanTweenType.easeOutCubic );
    }

    // Shrinks an object from its size to scale times its size.
    public static void ZoomOut( GameObject gObj, float scale, float speed, float delay = 0f ) {
        Vector3 baseScale = BaseScale( gObj );
        gObj.transform.localScale = baseScale;
        LeanTween.scale( gObj, baseScale * scale, speed ).setDelay( delay ).setEase( LeanTweenType.easeOutCubic );
    }

    // Spins an object by degrees about its z axis, ending at its present rotation.
    public static void RotateIn( GameObject gObj, float degrees, float speed, float delay = 0f ) {
        gObj.transform.localRotation = Quaternion.AngleAxis( -degrees, Vector3.forward ) * gObj.transform.localRotation;
        LeanTween.rotateAround( gObj, Vector3.forward, degrees, speed ).setDelay( delay ).setEase( LeanTweenType.easeOutCubic );
    }

    // Grays a button's sprites out (the tutorial's "not this one").
    public static void DarkenButton( GameObject gObj ) {
        StopEmphasis( gObj );
        SetColor( gObj, darkenColor );
    }

    // Makes a button pulse (the tutorial's "press this one").
    public static void EmphasizeButton( GameObject gObj ) {
        SetColor( gObj, Color.white );
        if( emphasizeTweens.ContainsKey( gObj ) ) {
            return;
        }
        Vector3 baseScale = BaseScale( gObj );
        gObj.transform.localScale = baseScale;
        emphasizeTweens[gObj] = LeanTween.scale( gObj, baseScale * emphasizeScale, emphasizeTime ).setEase( LeanTweenType.easeInOutQuart ).setLoopPingPong().id;
    }

    public static void ResetButton( GameObject gObj ) {
        StopEmphasis( gObj );
        SetColor( gObj, Color.white );
    }

    private static void StopEmphasis( GameObject gObj ) {
        int id;
        if( emphasizeTweens.TryGetValue( gObj, out id ) ) {
            LeanTween.cancel( gObj, id );
            gObj.transform.localScale = baseScales[gObj];
            emphasizeTweens.Remove( gObj );
        }
    }

    private static void SetColor( GameObject gObj, Color color ) {
        foreach( SpriteRenderer sprite in gObj.GetComponentsInChildren<SpriteRenderer>( true ) ) {
            color.a = sprite.color.a;
            sprite.color = color;
        }
    }

    // The scale an object had when first tweened here, so that zooms and pulses always come back to it.
    private static Vector3 BaseScale( GameObject gObj ) {
        if( !baseScales.ContainsKey( gObj ) ) {
            baseScales[gObj] = gObj.transform.localScale;
        }
        return baseScales[gObj];
    }

    // The move that puts an object just outside the view's given edges.
    private static Vector3 OffscreenOffset( GameObject gObj, string vAlignment, string hAlignment ) {
        Bounds screen = MainCameraBounds();
        Bounds bounds = getBounds( gObj );
        Vector3 offset = Vector3.zero;
        if( vAlignment == "top" ) {
            offset.y = screen.max.y - bounds.min.y;
        } else if( vAlignment == "bottom" ) {
            offset.y = screen.min.y - bounds.max.y;
        }
        if( hAlignment == "left" ) {
            offset.x = screen.min.x - bounds.max.x;
        } else if( hAlignment == "right" ) {
            offset.x = screen.max.x - bounds.min.x;
        }
        return offset;
    }
}
