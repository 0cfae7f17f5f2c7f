/*
 * Handles mouse input on a button object. Pressing zooms it, and releasing zooms it back and
 * dispatches a click to the optional controller, an upward ButtonClick message, the tutorial
 * action and a click sound. Dragging either moves the button inside dragMin/dragMax or forwards
 * deltas upward. The static permittedButtons list gates clicks and zooms across all buttons, and
 * an empty list permits every button. clickable is set on mouse down and cleared once a drag
 * passes 50 pixels, so the drag does not also click.
 */
using UnityEngine;
using System.Collections.Generic;

public class OBROZOButtonBehavior : MonoBehaviour
{
    public string buttonName = string.Empty;
    public OBROZOController controller;
    public bool clickZoom = true;
    public bool clickZoomCapture = false;
    public float clickZoomFrom = 1.0f;
    public float clickZoomTo = 1.05f;
    public float clickZoomTime = 0.1f;
    public bool draggable = false;
    public Vector2 dragMin = Vector2.zero;
    public Vector2 dragMax = Vector2.zero;
    public bool sendDragUp = false;
    public bool dragClickable = false;
    public bool exitClickable = false;
    public bool mouseDownClick = false;
    public Sprite defaultSprite;
    public Sprite selectedSprite;

    public AudioClip audioClip;
    public bool noAudio = false;

    /// <summary>
    /// Shared fallback clip: the first button awakened with its own clip sets it, and later ones
    /// leave it as is.
    /// </summary>
    public static AudioClip defaultAudioClip;

    /// <summary>
    /// Static and shared by every instance. An empty list means no restriction.
    /// </summary>
    private static List<string> permittedButtons = new List<string>();

    enum Zooms { To = 0, From = 1 };

    private Vector3 mouseStartPosition;
    private Vector3 mouseLastPosition;

    private bool clickable;

    private float tmpClickZoomFrom = 0;
    private float tmpClickZoomTo = 0;
    private bool tmpZoomedOut = false;

    public TutorialCtrl tutorialCtrl;
    public TutorialCtrl.Actions tutorialAction;

    /// <summary>
    /// Keeps the ratio clickZoomTo/clickZoomFrom relative to the current x scale. Example: scale 2
    /// with the defaults 1.0 and 1.05 gives from 2 and to 2.1.
    /// </summary>
    void UpdateTmpClickZoomValues(){
        tmpClickZoomFrom = transform.localScale.x;
        tmpClickZoomTo = tmpClickZoomFrom * (clickZoomTo/clickZoomFrom);
    }

    void Awake() {
        if( audioClip != null && defaultAudioClip == null ) {
            defaultAudioClip = audioClip;
        }
        if( clickZoomCapture ){
            UpdateTmpClickZoomValues();
        }
    }

    void Update() {
        // Sets z each frame from the renderer's sorting order via OBROZOGui.
        gameObject.transform.localPosition = OBROZOGui.ButtonColliderZOffset( gameObject, gameObject.transform.localPosition );
        // Refreshes only when no tween runs and the button is not zoomed in, so the values are not
        // captured mid-tween or from the enlarged scale.
        if (clickZoomCapture && !LeanTween.isTweening(gameObject) && !tmpZoomedOut)
        {
            UpdateTmpClickZoomValues();
        }
    }

    /// <summary>
    /// With mouseDown true only ButtonClickDown goes upward. Otherwise the full click path runs.
    /// Sound respects the "Muted" user setting and noAudio, prefers the button's own clip over the
    /// shared default, and plays at the origin.
    /// </summary>
    void SendButtonClick( bool mouseDown = false ) {
        if( clickable && Permitted() ) {
            if( mouseDown ) {
                SendMessageUpwards( "ButtonClickDown", buttonName, SendMessageOptions.DontRequireReceiver );
            } else {
                if( controller != null ) {
                    controller.click( buttonName );
                }
                SendMessageUpwards( "ButtonClick", buttonName, SendMessageOptions.DontRequireReceiver );
                if( tutorialCtrl != null ){
                    tutorialCtrl.ActionEvent(tutorialAction);
                }
                if( !eltero.UserData.GetBoolean( "Muted" ) && !noAudio ) {
                    if( audioClip != null ) {
                        AudioSource.PlayClipAtPoint( audioClip, Vector3.zero );
                    } else if( defaultAudioClip != null ) {
                        AudioSource.PlayClipAtPoint( defaultAudioClip, Vector3.zero );
                    }
                }
            }
        }
    }

    public bool Permitted() {
        return permittedButtons.Count == 0 || permittedButtons.Contains( buttonName );
    }

    /// <summary>
    /// Replaces the list with a copy of the array. An empty array lifts the restriction, just as
    /// Clear does.
    /// </summary>
    public static void SetPermittedButtons( string[] buttons ) {
        permittedButtons = new List<string>( buttons );
    }

    public static void ClearPermittedButtons() {
        permittedButtons.Clear();
    }

    public void Selected( bool isSelected ) {
        SpriteRenderer sprite = gameObject.GetComponent<SpriteRenderer>();

        if( sprite != null && defaultSprite != null && selectedSprite != null ) {
            if( isSelected ) {
                sprite.sprite = selectedSprite;
            } else {
                sprite.sprite = defaultSprite;
            }
        }
    }


    /// <summary>
    /// The target comes from the captured values when clickZoomCapture is set, otherwise from the
    /// fixed fields. tmpZoomedOut stays true while pressed, which pauses capture in Update.
    /// </summary>
    void ClickZoom( Zooms zoom ) {
        if( clickZoom && Permitted() ) {
            bool zoomTo = ( zoom == Zooms.To );
            float zoomValue = clickZoomCapture ? (
                zoomTo ? tmpClickZoomTo : tmpClickZoomFrom
            ) : ( 
                zoomTo ? clickZoomTo : clickZoomFrom 
            );
            tmpZoomedOut = zoomTo;
            LeanTween.scale( gameObject, new Vector2( zoomValue, zoomValue ), clickZoomTime );
        }
    }

    /// <summary>
    /// Unity raises OnMouseUpAsButton only on release over the collider that was pressed, and
    /// OnMouseUp on any release. exitClickable moves the click to the latter.
    /// </summary>
    void OnMouseUpAsButton() {
        ClickZoom( Zooms.From );
        if( !exitClickable ) {
            SendButtonClick();
        }
    }

    void OnMouseUp() {
        ClickZoom( Zooms.From );
        if( exitClickable ) {
            SendButtonClick();
        }
    }


    void OnMouseDown() {
        // Resets the drag origin and re-arms clicking for this press.
        ClickZoom( Zooms.To );

        mouseStartPosition = Input.mousePosition;
        mouseLastPosition = Input.mousePosition;
        clickable = true;

        SendButtonClick( true );
    }

    void OnMouseExit() {
        // Zooms back when the pointer leaves; clickable is left unchanged here.
        ClickZoom( Zooms.From );
    }

    void MouseDragDelta( Vector3 delta ) {
        // Each axis is checked separately. An axis that would leave its range keeps its old value
        // while the other moves. Example: dragMax.x 2, x 1.95 and delta 0.1 keep x at 1.95.
        Vector3 newPos = transform.position + delta;
        if( draggable ) {
            if( ( newPos.x > dragMax.x ) || ( newPos.x < dragMin.x ) ) {
                newPos.x = transform.position.x;
            }
            if( ( newPos.y > dragMax.y ) || ( newPos.y < dragMin.y ) ) {
                newPos.y = transform.position.y;
            }
            transform.position = newPos;
        }
    }

    void OnMouseDrag() {
        // The per-event delta is divided by 100. deltaStart stays in raw pixels from the press,
        // e.g. a 30 pixel move gives delta 0.3.
        Vector3 delta = ( Input.mousePosition - mouseLastPosition ) / 100.0f;
        Vector3 deltaStart = Input.mousePosition - mouseStartPosition;

        // A drag past 50 pixels cancels the click for draggable or forwarding buttons, unless
        // dragClickable is set.
        if( !dragClickable && ( draggable || sendDragUp ) && ( deltaStart.magnitude > 50 ) ) {
            clickable = false;
            OnMouseExit();
        }
        // Moves under 1 pixel are ignored. mouseLastPosition is not updated in that case, so small
        // moves add up until they pass the threshold.
        if( delta.magnitude < 0.01f ) {
            return;
        }

        if( sendDragUp ) {
            SendMessageUpwards( "MouseDragDelta", delta, SendMessageOptions.DontRequireReceiver );
        } else {
            MouseDragDelta( delta );
        }

        mouseLastPosition = Input.mousePosition;
    }

}
