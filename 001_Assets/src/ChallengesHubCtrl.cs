/*
 * Sends each of the two hub buttons, by name, to the challenges screen or the fast four challenge
 * screen.
 */
using UnityEngine;
using eltero;

public class ChallengesHubCtrl : MonoBehaviour
{
    private void ButtonClick(string buttonName)
    {
        switch (buttonName)
        {
            case "ChallengesHubButton_WELMELOR":
                NavCtrl.Get().go("challenges");
                break;
            case "ChallengesHubButton_FastFour":
                NavCtrl.Get().go("fast_four_challenge");
                break;
        }
    }
}
