/*
 * Arranges child layout objects in a row or collapses them onto their base offsets, sizing
 * containers recursively through nested OBROZOLayout components. Each entry in components needs an
 * OBROZOLayout. GetSize recurses into them and caches its result in size, which for a leaf with no
 * components is the configured size itself. HorizontalStack and Collapse set collapsed, which
 * chooses the arrangement GetSize measures. Resize and left-align events travel upward by
 * SendMessageUpwards.
 */
using UnityEngine;

public class OBROZOLayout : MonoBehaviour
{
    /// <summary>
    /// Input size for a leaf. For a container, GetSize overwrites it with the computed size.
    /// </summary>
    public Vector3 size = Vector3.zero;
    public Vector3 baseOffset = Vector3.zero;
    public Vector3 stackedOffset = Vector3.zero;
    public Vector3 baseScale = Vector3.one;
    public Vector3 stackedScale = Vector3.one;
    public float slideTime = 0.4f;
    public bool adjustZPosition = false;

    public bool collapsed = true;

    public GameObject[] components = new GameObject[0];

    /// <summary>
    /// Each child's box is centred at its baseOffset and sized by its recursive GetSize. Z is taken
    /// from the child's world position unless adjustZPosition is set.
    /// </summary>
    public Bounds[] BaseBounds(){
        Bounds[] bounds = new Bounds[components.Length];
        for( int i = 0; i < components.Length; i++ ) {
            GameObject component = components[i];
            OBROZOLayout layout = component.GetComponent<OBROZOLayout>();
            Vector3 size = layout.GetSize();
            Vector3 offset = layout.baseOffset;
            if( !adjustZPosition ) {
                offset.z = component.transform.position.z;
            }
            bounds[i] = new Bounds( offset, size );
        }
        return bounds;
    }

    /// <summary>
    /// Boxes run left to right from x 0. Each centre sits at the running x plus its stackedOffset,
    /// and the running x then advances by the box width plus stackedOffset.x. Example: two width-1
    /// children with offset x 0.2 get centres 0.2 and 1.4.
    /// </summary>
    public Bounds[] HorizontalStackBounds(){
        Bounds[] bounds = new Bounds[components.Length];
        Vector2 currentPos = Vector2.zero;

        for( int i = 0; i < components.Length; i++ ) {
            GameObject component = components[i];
            OBROZOLayout layout = component.GetComponent<OBROZOLayout>();
            Vector3 size = layout.GetSize();
            Vector3 newPos = (Vector3)currentPos + layout.stackedOffset;
            if( !adjustZPosition ) {
                newPos.z = component.transform.position.z;
            }
            Bounds add = new Bounds( newPos, size);
            currentPos.x += add.size.x + layout.stackedOffset.x; // update for next loop
            bounds[i] = add;
        }
        return bounds;
    }

    /// <summary>
    /// When collapsed, width and height are the largest child sizes times baseScale. When stacked,
    /// width adds up each scaled width plus its offset x, and height is the largest scaled height.
    /// Example: two stacked width-1 children with scale 1 and offset 0.2 give width 2.4.
    /// </summary>
    public Vector3 GetSize() {
        Vector3 newSize = Vector3.zero;
        if( components.Length == 0 ) { // base case
            newSize = size;
        } else {
            if( collapsed ) { // don't include or use stacked offsets
                Bounds[] bounds = BaseBounds();
                for( int i = 0; i < bounds.Length; i++ ) {
                    GameObject component = components[i];
                    OBROZOLayout layout = component.GetComponent<OBROZOLayout>();
                    newSize.x = Mathf.Max( newSize.x, bounds[i].size.x * layout.baseScale.x ); // custom scaling per-object
                    newSize.y = Mathf.Max( newSize.y, bounds[i].size.y * layout.baseScale.y );
                }
            } else { // stacking, include offsets and use the yScale from the component as the y size
                Bounds[] bounds = HorizontalStackBounds();
                for( int i = 0; i < bounds.Length; i++ ) {
                    GameObject component = components[i];
                    OBROZOLayout layout = component.GetComponent<OBROZOLayout>();
                    newSize.x += bounds[i].size.x * layout.stackedScale.x + layout.stackedOffset.x;
                    newSize.y = Mathf.Max( newSize.y, bounds[i].size.y * layout.stackedScale.y );
                }
            }
        }
        size = newSize; // for quicker access on recursion up
        return newSize;
    }

    /// <summary>
    /// Bounds are computed once before the loop, from the children's current states. With recurse,
    /// each child stacks its own children before it is moved. Positions are local, and scale
    /// changes only when stackedScale differs from baseScale.
    /// </summary>
    public void HorizontalStack( bool animate = true, bool recurse = false ) {
        if( components.Length == 0 ) return;

        Bounds[] bounds = HorizontalStackBounds();
        for( int i = 0; i < components.Length; i++ ) {
            OBROZOLayout component = components[i].GetComponent<OBROZOLayout>();
            if( recurse ) {
                component.HorizontalStack( animate, recurse );
            }
            if( animate ) {
                LeanTween.moveLocal( components[i], bounds[i].center, slideTime );
                if( component.stackedScale != component.baseScale ) {
                    LeanTween.scale( components[i], component.stackedScale, slideTime );
                }
            } else {
                components[i].transform.localPosition = bounds[i].center;
                if( component.stackedScale != component.baseScale ) {
                    components[i].transform.localScale = component.stackedScale;
                }
            }
        }

        // mark collapsed state
        collapsed = false;
    }

    /// <summary>
    /// Mirrors HorizontalStack, but uses base offsets and restores baseScale.
    /// </summary>
    public void Collapse( bool animate = true, bool recurse = false ) {
        if( components.Length == 0 ) return;

        Bounds[] bounds = BaseBounds();
        for( int i = 0; i < components.Length; i++ ) {
            OBROZOLayout component = components[i].GetComponent<OBROZOLayout>();
            if( recurse ) {
                component.Collapse( animate, recurse );
            }
            if( animate ) {
                LeanTween.moveLocal( components[i], bounds[i].center, slideTime );
                if( component.stackedScale != component.baseScale ) {
                    LeanTween.scale( components[i], component.baseScale, slideTime );
                }
            } else {
                components[i].transform.localPosition = bounds[i].center;
                if( component.stackedScale != component.baseScale ) {
                    components[i].transform.localScale = component.baseScale;
                }
            }
        }

        // mark collapsed state
        collapsed = true;
    }

    /// <summary>
    /// Flips collapsed temporarily to measure the collapsed size, then restores it and measures the
    /// current size, shifting by half the difference. Example: collapsed width 2 and stacked width
    /// 4 place x at position.x - 1. The last GetSize call leaves the cached size at the current
    /// layout.
    /// </summary>
    public void Move( Vector3 position ) {
        bool cachedCollapsedState = collapsed;
        collapsed = true;
        Vector3 collapsedSize = GetSize();
        collapsed = cachedCollapsedState;
        Vector3 currentSize = GetSize();
        Vector3 adjust = ( currentSize - collapsedSize ) / 2.0f;
        transform.position = position - adjust;
    }

    void OBROZOLayoutResized( GameObject gObj ) {
        // SendMessageUpwards also reaches the sender, so the object's own message is skipped. Only
        // a direct component triggers a reaction. A collapsed parent ignores it, and a stacked one
        // restacks and passes the event further up.
        if( gameObject != gObj ) {
            foreach( GameObject component in components ) {
                if( component == gObj ) {
                    if( !collapsed ) {
                        HorizontalStack();
                        SendResizeEvent();
                    }
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Slides this layout left by the distance from the child's x to the left edge of the camera
    /// bounds. Example: child x -3 and edge -5 move the layout by 2. The event is not passed
    /// further up.
    /// </summary>
    void OBROZOLayoutLeftAlign( GameObject gObj ) {
        if( gameObject != gObj ) {
            foreach( GameObject component in components ) {
                if( component == gObj ) {
                    Bounds screenBounds = OBROZOTween.MainCameraBounds();
                    float screenAdjustDist = gObj.transform.position.x - screenBounds.min.x;
                    Vector3 current = gameObject.transform.position;
                    LeanTween.moveX( gameObject, current.x - screenAdjustDist, slideTime );
                    gameObject.transform.position = current;
                    break;
                }
            }
        }
    }

    public void SendResizeEvent(){
        SendMessageUpwards( "OBROZOLayoutResized", gameObject, SendMessageOptions.DontRequireReceiver );
    }

    public void SendLeftAlignEvent(){
        SendMessageUpwards( "OBROZOLayoutLeftAlign", gameObject, SendMessageOptions.DontRequireReceiver );
    }
}
