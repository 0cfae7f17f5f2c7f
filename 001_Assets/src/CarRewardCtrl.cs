/*
 * Shows the reward overlay for the car whose id is in the static car_id. OnEnable sets the
 * buttons, the name, the sprite and the starburst for that car, then the reveal coroutine scales
 * the texts and the car up from zero. Awake records the full-size scales that the tweens grow back
 * to. OnEnable locks the hardware back button and OnDisable releases it. Every button name,
 * whether clicked, sent by Escape or sent by the tutorial timer, goes through ButtonClick, which
 * hides the overlay and, unless Simple is set, navigates on.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using eltero;
using System;

public class CarRewardCtrl : MonoBehaviour
{
    // a quick fix to reuse the overlay from tutorial, if simple is true,
    // it only supports the two buttons, close and ok
    public bool Simple = false;
    /// <summary>
    /// Shared by every instance and written by other screens, such as ChallengesCtrl, before the
    /// overlay is activated, because OnEnable reads it.
    /// </summary>
    public static string car_id = "BFD26";

    public GameObject starburstStandard;
    public GameObject starburstTreasureHunt;

    public GameObject car;
    public GameObject textCongrats;
    public GameObject textCarName;
    public GameObject playButton;
    public GameObject okButton;

    // event when close on simple or ok button is pressed
    public event System.Action OnSimpleClose;

    /// <summary>
    /// Set in OnEnable to true when a challenge was just completed or the car has a QR code entry;
    /// it hides the play button and sends the close button to challenges instead of the garage.
    /// </summary>
    private bool should_redirect_to_challenges;
    private Vector3 scale_car;
    private Vector3 scale_textCongrats;
    private Vector3 scale_textCarName;
    private GameObject starburst;
    /// <summary>
    /// default(Vector3) is zero, so reset hides elements by shrinking them to nothing.
    /// </summary>
    private Vector3 introScale = default(Vector3);

    private void Awake()
    {
        // Captured before anything shrinks them; the car tween in reveal grows back to scale_car.
        scale_car = car.transform.localScale;
        scale_textCongrats = textCongrats.transform.localScale;
        scale_textCarName = textCarName.transform.localScale;

        starburstStandard.SetActive(false);
        starburstTreasureHunt.SetActive(false);
    }

    private void Start()
    {
        reset();
    }

	private void Update()
	{
		if(Input.GetKeyUp(KeyCode.Escape)){
			ButtonClick("CarRewardCloseButton");
		}
	}
	
    private bool IsTutorialCar()
    {
        return car_id.ToLower() == CollectCtrl.TutorialCarId().ToLower();
    }

    new private void OnEnable()
    {
        should_redirect_to_challenges = Challenges.Instance.LastCompletedChallenge != null
            || Challenges.Instance.HasWELMELORQrCode(car_id);

        if (playButton != null) {
            playButton.SetActive(!should_redirect_to_challenges);
        }

        if (okButton != null) {
            // OK is shown exactly when there is no play button or it was just hidden, so when both
            // exist one of the two is visible.
            okButton.SetActive(playButton == null || !playButton.activeSelf);
        }

        CarResourceManager.Properties properties = CarResourceManager.properties(car_id);
        textCarName.GetComponent<TextMesh>().text = properties.name;

        // get rid of the placeholder
        if (car.GetComponent<SpriteRenderer>().sprite != null)
        {
            // Hand the previous car's sprite back to the asset manager before loading the next
            // one.
            eltero.MonoSingleton<AssetBundleManager>.Instance.return_sprite(car.GetComponent<SpriteRenderer>().sprite);
        }

        // Kept so the late callback can tell whether car_id has since changed to another car.
        string prev_car_id = car_id;

        Sprite thumbnail = eltero.MonoSingleton<AssetBundleManager>.Instance.load_car_garage_sprite(car_id, (updated_sprite) => {

				// Apply the late sprite only while the overlay is still shown and for the same
				// car; otherwise hand it straight back to the manager.
				if(base.gameObject.activeInHierarchy && car_id == prev_car_id) {
					car.GetComponent<CarImagePreview>().Set(updated_sprite, false);
				} else {
					eltero.MonoSingleton<AssetBundleManager>.Instance.return_sprite(updated_sprite);
				}
            },()=>{
            	car.GetComponent<CarImagePreview>().LoadFailed();
            });
			
		// True when a thumbnail stands in while the garage texture loads; the car then keeps its
		// scale and reveal skips its tween.
		bool is_loading = eltero.MonoSingleton<AssetBundleManager>.Instance.was_thumbnail_loaded_instead_of_car_garage_texture();
        car.GetComponent<CarImagePreview>().Set(thumbnail, is_loading);

        // track select car used to determine the car in the reward pop up coming from garage, which is tracked on tutorial dialog popup
        GarageController.trackSelectCar(car_id);

        if (properties.thunt)
        {
            starburst = starburstTreasureHunt;

			textCongrats.GetComponent<OBROZOText>().localizationToken = "UNLOCK_THUNT_CONGRATS";
        }
        else
        {
            starburst = starburstStandard;

			textCongrats.GetComponent<OBROZOText>().localizationToken = "UNLOCK_CONGRATS";
        }

        if (!is_loading)
        {
            car.transform.localScale = Vector3.zero;
        }

        StartCoroutine(reveal(is_loading));

        starburst.SetActive(true);

        if (IsTutorialCar())
        {
            // Lets TutClose play after 5 seconds. Prevents issues
            // that could happen if the user manages to navigate 
            // away from this overlay.
            Invoke("TutClose", 5.0f);
        }

        NavCtrl.Get().DisableHardwareBackButton();
    }

    private void TutClose()
    {
        // Skips the close if the overlay was already hidden before the five seconds ran out.
        if (this.gameObject.activeSelf)
        {
            ButtonClick("CarRewardCloseButton");
        }
    }

    new private void OnDisable()
    {
        // Shrinks the texts back to zero so the next OnEnable starts the reveal from nothing.
        reset();

        starburst.SetActive(false);

        NavCtrl.Get().ReenableHardwareBackButton();
    }

    private void reset()
    {
        textCongrats.transform.localScale = textCarName.transform.localScale = introScale;

        // A thumbnail car keeps its scale, as OnEnable leaves a loading thumbnail unshrunk.
        if (!car.GetComponent<CarImagePreview>().IsThumbnail())
        {
            car.transform.localScale = introScale;
        }
    }

    private IEnumerator reveal(bool is_loading)
    {
        // Two frames pass before the texts are resized, and two more before their scales are read.
        yield return null; yield return null;

        textCongrats.GetComponent<OBROZOText>().RecheckSize();
        textCarName.GetComponent<OBROZOText>().RecheckSize();

        yield return null; yield return null;

        // Re-read after RecheckSize so each text tween aims at the size that check left, not the
        // one from Awake.
        scale_textCongrats = textCongrats.transform.localScale;
        scale_textCarName = textCarName.transform.localScale;

        // Texts start after 0.4 s and the car after 0.5 s, each with an elastic overshoot.
        LeanTween.scale(textCongrats, scale_textCongrats, 1.4f).setEase(LeanTweenType.easeOutElastic).setDelay(0.4f);
        LeanTween.scale(textCarName, scale_textCarName, 1.4f).setEase(LeanTweenType.easeOutElastic).setDelay(0.4f);

        if (!is_loading)
        {
            LeanTween.scale(car, scale_car, 0.95f).setEase(LeanTweenType.easeOutElastic).setDelay(0.5f);
        }
    }

    private void ButtonClick(string buttonName)
    {
        NavCtrl nav = NavCtrl.Get();

        // deal with simple logic
        if (Simple)
        {
            switch (buttonName)
            {
                case "CarRewardCloseButton":
                    this.gameObject.SetActive(false);
                    break;
                case "CarRewardOkButton":
                    this.gameObject.SetActive(false);
                    break;
            }
            // In Simple mode any name, even an unknown one, fires the close event and then clears
            // it, so subscribers run once for this close.
            if (OnSimpleClose != null)
            {
                OnSimpleClose();
                OnSimpleClose = null;
            }
        }
        else
        {
            switch (buttonName)
            {
                case "CarRewardCloseButton":
                    // Hiding first runs OnDisable, which resets the overlay and re-enables the
                    // back button before navigation.
                    this.gameObject.SetActive(false);
                    if (should_redirect_to_challenges)
                    {
                        nav.goToChallenges();
                    }
                    else
                    {
                        SetupForGoingToGarage();
                        // here's where we would want to redirect to s16 notification
                        if (RewardsLogic.mission_madness_alert_count > 0)
                        {
                            // Pending mission madness alerts take precedence; the s16 notification
                            // opens only when there are none.
                            NavCtrl.Get().overlay("missionmadness");
                        }
                        else if (S16Cars.Instance.IsS16Car(car_id))
                        {
                            NavCtrl.Get().overlay("s16notification");
                        }
                    }
                    break;
                case "CarRewardRaceButton":
                    // While mission madness alerts are pending, the race button does nothing and
                    // the overlay stays open.
                    if (RewardsLogic.mission_madness_alert_count > 0)
                    {
                        break;
                    }
                    this.gameObject.SetActive(false);
                    if (S16Cars.Instance.IsS16Car(car_id))
                    {
                        SetupForGoingToGarage();
                        NavCtrl.Get().overlay("s16notification");
                    }
                    else
                    {
                        nav.go("environment");
                        if (IsTutorialCar())
                        {
                            nav.ResetHistory(true);
                        }
                    }
                    break;
                case "CarRewardOkButton":
                    this.gameObject.SetActive(false);
                    break;
            }
        }
    }

    /// <summary>
    /// Opens the garage on this car: navigates, clears history for the tutorial car, then
    /// broadcasts the messages that refresh the car list and show car_id.
    /// </summary>
    private void SetupForGoingToGarage()
    {
        NavCtrl nav = NavCtrl.Get();

        nav.go("garage", true);
        if (IsTutorialCar())
        {
            nav.ResetHistory(true);
        }

        GarageController.trackSelectCar(car_id);
        nav.BroadcastMessage("GarageUpdateCars");
        nav.BroadcastMessage("GarageShowCar", car_id);
    }
}
