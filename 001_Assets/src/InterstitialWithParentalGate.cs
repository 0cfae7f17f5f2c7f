using UnityEngine;
using System.Collections;

// Shows a Chartboost interstitial ad and waits until it is closed. A click on the ad is held by Chartboost for
// confirmation: the parental gate overlay asks for it (ParentalGateCtrl answers ChartBoost.didPassAgeGate);
// where no gate can be shown (the race scene) the click is refused.
public class InterstitialWithParentalGate
{
    public static IEnumerator Show()
    {
        ChartBoost.didPauseClickForConfirmationEvent += on_click_needs_confirmation;
        ChartBoost.showInterstitial();
        while (ChartBoost.Showing)
        {
            yield return null;
        }
        ChartBoost.didPauseClickForConfirmationEvent -= on_click_needs_confirmation;
    }

    static void on_click_needs_confirmation()
    {
        if (GameObject.FindWithTag("NavCtrl") != null)
        {
            ParentalGateCtrl.endpoint = "show_ad";
            NavCtrl.Get().overlay("parental");
        }
        else
        {
            ChartBoost.didPassAgeGate(false);
        }
    }
}
