/*
 * Each LateUpdate fits this camera's viewport to the screen rectangle between two transforms, as
 * projected by a source camera (main camera by default), and scales its orthographic size to
 * match.
 */
using UnityEngine;

/// <summary>
/// Attaching this script to a camera will make it always match the specified viewport rectangle.
/// </summary>

[RequireComponent(typeof(Camera))]
[ExecuteInEditMode]
[AddComponentMenu("NGUI/UI/Viewport Camera")]
public class UIViewport : MonoBehaviour
{
    public Camera sourceCamera;
    public Transform topLeft;
    public Transform bottomRight;
    public float fullSize = 1f;

    Camera mCam;

    void Start ()
    {
        mCam = camera;
        if (sourceCamera == null) sourceCamera = Camera.main;
    }

    void LateUpdate ()
    {
        if (topLeft != null && bottomRight != null)
        {
            Vector3 v0 = sourceCamera.WorldToScreenPoint(topLeft.position);
            Vector3 v1 = sourceCamera.WorldToScreenPoint(bottomRight.position);

            // Normalized with bottom-left origin: on 800x600, corners (200,450) and (600,150) give
            // x 0.25, y 0.25, width 0.5, height 0.5.
            Rect rect = new Rect(v0.x / Screen.width, v1.y / Screen.height,
                (v1.x - v0.x) / Screen.width, (v0.y - v1.y) / Screen.height);
            
            // A half-height viewport halves the size.
            float size = fullSize * rect.height;

            if (rect != mCam.rect) mCam.rect = rect;
            if (mCam.orthographicSize != size) mCam.orthographicSize = size;   
        }
    }    
}
