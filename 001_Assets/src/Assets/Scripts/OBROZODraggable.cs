/*
 * Lets a gesture drag move this object while keeping its renderer bounds inside the main camera's
 * view, shrunk by the four margins. Enabling subscribes Dragging to Gesture.onDraggingE and
 * optionally restores the position saved in Awake. Drag limits are recomputed every frame in
 * Update and also on a repeating timer. Dragging adds the scaled drag delta on each enabled axis
 * and clamps the result to those limits.
 */
using UnityEngine;

public class OBROZODraggable : MonoBehaviour
{
    public bool reverseBounds = false;

    public bool dragX = true;
    public bool dragY = true;
    public bool resetPositionOnEnable = true;

    public float marginTop = 0;
    public float marginBottom = 0;
    public float marginLeft = 0;
    public float marginRight = 0;

    private Vector2 dragMin = Vector2.zero;
    private Vector2 dragMax = Vector2.zero;
    private Bounds screenBounds;

    private Vector3 resetPosition;

    void Awake() {
        // Awake runs before the first OnEnable, so the first enable leaves the starting position
        // unchanged.
        resetPosition = transform.position;
    }

    void OnEnable() {
        Gesture.onDraggingE += Dragging;
        if( resetPositionOnEnable ) {
            transform.position = resetPosition;
        }
        InvokeRepeating( "EstablishBounds", 0.3f, 1f );
    }

    void OnDisable() {
        Gesture.onDraggingE -= Dragging;
        CancelInvoke( "EstablishBounds" );
    }

    void Update() {
        EstablishBounds();
    }

    public void EstablishBounds() {
        Vector2 pos = transform.position;

        // The camera bounds are inset here: left and bottom margins raise the minimum, and right
        // and top margins lower the maximum.
        screenBounds = OBROZOTween.MainCameraBounds();

        var min = screenBounds.min;
        min.x += marginLeft;
        min.y += marginBottom;

        var max = screenBounds.max;
        max.x -= marginRight;
        max.y -= marginTop;

        screenBounds.SetMinMax( min, max );

        Bounds bounds = OBROZOTween.getBounds( gameObject );
        // These limits are pivot positions at which the object's edge meets the inset screen edge.
        // With pos.x 2, screen min.x -5 and bounds.min.x 1, dragMin.x is 2 - 5 - 1 = -4, which
        // puts the left edge at -5.
        dragMin.x = pos.x + screenBounds.min.x - bounds.min.x;
        dragMin.y = pos.y + screenBounds.min.y - bounds.min.y;
        dragMax.x = pos.x + screenBounds.max.x - bounds.max.x;
        dragMax.y = pos.y + screenBounds.max.y - bounds.max.y;

        if( reverseBounds ) { // swap min and max for x
            float tmp = dragMin.x;
            dragMin.x = dragMax.x;
            dragMax.x = tmp;
        }

        if( reverseBounds ) { // swap min and max for y
            float tmp = dragMin.y;
            dragMin.y = dragMax.y;
            dragMax.y = tmp;
        }
    }

    void Dragging( DragInfo drag_info ) {
        Vector3 newPos = gameObject.transform.position;
        // The delta is scaled down by 100, so a drag delta of 250 moves the object 2.5 world
        // units.
        Vector2 delta = drag_info.delta / 100.0f;

        if( dragX ) {
            newPos.x += delta.x;
            // Clamping runs after the delta is added, so a drag that overshoots stops exactly on
            // the limit.
            if( newPos.x > dragMax.x ) {
                newPos.x = dragMax.x;
            } else if( newPos.x < dragMin.x ) {
                newPos.x = dragMin.x;
            }
        }

        if( dragY ) {
            newPos.y += delta.y;
            if( newPos.y > dragMax.y ) {
                newPos.y = dragMax.y;
            } else if( newPos.y < dragMin.y ) {
                newPos.y = dragMin.y;
            }
        }

        gameObject.transform.position = newPos;
    }

}
