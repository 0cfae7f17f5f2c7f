/*
 * Pulses the object's alpha in a ping-pong loop between fully opaque and opacity while the
 * component is enabled.
 */
using UnityEngine;

public class OBROZOFader : MonoBehaviour
{
    public bool fade = true;
    public float opacity = 0.5f;
    public float interval = 0.05f;
    private int tweenId;

    void OnEnable() {
        // Resets to opaque white, so each enable starts the pulse from full alpha.
        this.gameObject.renderer.material.color = new Color( 1f, 1f, 1f, 1f );
        tweenId = LeanTween.alpha( gameObject, opacity, 0.7f ).setEase( LeanTweenType.easeInQuad ).setLoopPingPong().id;
    }

    void OnDisable() {
        // Only this component's tween is cancelled, by its stored id.
        LeanTween.cancel( gameObject, tweenId );
    }

}
