/*
 * Static helpers that turn a world rectangle into a screen rectangle and give a button a z depth
 * from its renderer's sorting order.
 */
using UnityEngine;

public class OBROZOGui : MonoBehaviour
{

    /// <summary>
    /// Uses the camera on the object tagged MainCamera. The rectangle is shifted back by half its
    /// screen size, so it is centred on the screen point of r's corner.
    /// </summary>
    public static Rect WorldToScreenRect( Rect r ) {
        Camera camera = GameObject.FindWithTag( "MainCamera" ).camera;
        Vector2 min = camera.WorldToScreenPoint( new Vector2( r.x, r.y ) );
        Vector2 max = camera.WorldToScreenPoint( new Vector2( r.x + r.width, r.y + r.height ) );
        float width = max.x - min.x;
        float height = max.y - min.y;
        return new Rect( min.x - ( width / 2 ), min.y - ( height / 2 ), width, height );
    }

    public static Vector3 ButtonColliderZOffset( GameObject gObj ) {
        return ButtonColliderZOffset( gObj, gObj.transform.position );
    }

    /// <summary>
    /// Example: sortingOrder 5 gives z -0.05. Without a Renderer the position comes back unchanged.
    /// </summary>
    public static Vector3 ButtonColliderZOffset( GameObject gObj, Vector3 position ) {
        Renderer renderer = gObj.GetComponent<Renderer>();
        if( renderer != null ) {
            position = new Vector3( position.x, position.y, -1.0f * renderer.sortingOrder / 100.0f );
        }
        return position;
    }

}
