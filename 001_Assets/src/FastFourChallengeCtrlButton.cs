/*
 * A car button whose cover hides it while the car is locked or while a dark start is forced.
 * Clicking it opens the garage, either set up to unlock the car or showing the owned car. A newly
 * unlocked car gets an effect that shows the cover fully opaque and then fades it away.
 */
using UnityEngine;
using System.Collections;

public class FastFourChallengeCtrlButton : MonoBehaviour
{
    public string CarId;
    public GameObject Cover;
    public TextMesh Footer;

    public string LockedText;

    private bool isLocked;
    private bool forceStartDark;

    public bool ForceStartDark
    {
        get
        {
            return forceStartDark;
        }
        set
        {
            // Setting true shows the cover at once; setting false leaves the cover as it is.
            if ( value )
            {
                Cover.SetActive( true );
            }

            forceStartDark = value;
        }
    }

    public void DoNewlyUnlockedEffect()
    {
        StartCoroutine( UnlockEffect() );
    }

    void OnEnable()
    {
        isLocked = !Progress.car_state( CarId ).unlocked;
        Cover.SetActive( ForceStartDark || isLocked );
        Footer.text = isLocked ? LockedText : CarResourceManager.properties( CarId ).name;

    }

    void OnDisable()
    {
        // A forced dark start lasts for only one enable cycle.
        forceStartDark = false;
    }

    private void ButtonClick( string name )
    {
        if ( name == "FastFourChallengeCtrlButton" )
        {
            NavCtrl nav = NavCtrl.Get();
            if ( isLocked )
            {
                GarageController.setForFastFourChallenge( CarId );
                nav.go( "garage", false );
            }
            else
            {
                // For an unlocked car, the screen changes first; the car is then selected and the
                // garage messages are broadcast on the navigation object.
                nav.go( "garage", false );
                GarageController.trackSelectCar( CarId );

                nav.BroadcastMessage("GarageUpdateCars");
                nav.BroadcastMessage("GarageShowCar",CarId);
            }
        }
    }

    private IEnumerator UnlockEffect()
    {
        yield return null;
        Cover.SetActive( true );
        SpriteRenderer spriteRenderer = Cover.GetComponent<SpriteRenderer>();
        spriteRenderer.color = new Color( 1.0f, 1.0f, 1.0f, 1.0f );

        yield return new WaitForSeconds( 0.5f );

        // fade out over 2 seconds.
        yield return StartCoroutine( FadeSprite( spriteRenderer, new Color( 1.0f, 1.0f, 1.0f, 0.0f ), 2.0f ) );

        // make sure the effect is finished.
        Cover.SetActive( false );
        // Alpha is restored to opaque so the cover is fully visible the next time it is shown.
        spriteRenderer.color = new Color( 1.0f, 1.0f, 1.0f, 1.0f );
    }

    private IEnumerator FadeSprite( SpriteRenderer sprite, Color endColor, float time )
    {
        float begTime = Time.time;
        float endTime = begTime + time;

        Color begColor = sprite.color;

        while ( Time.time < endTime )
        {
            // For example, with a time of 2 and 1 second elapsed, t is 0.5 and the colour is
            // halfway between the start and end colours.
            float t = Mathf.Clamp01( ( Time.time - begTime ) / time );
            sprite.color = Color.Lerp( begColor, endColor, t );
            yield return null;
        }
    }
}
