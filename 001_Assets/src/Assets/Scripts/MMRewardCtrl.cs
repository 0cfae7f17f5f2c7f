/*
 * Fills the mission reward screen for one earned step. It first hides every car and badge picture,
 * then sets the texts for the given step and shows only the matching pair. Badge1 to Badge5 map to
 * indexes 0 to 4 of the two arrays. The golden car and any unknown value show texts only, with no
 * picture pair.
 */
using eltero;
using System;
using UnityEngine;

public class MMRewardCtrl : MonoBehaviour
{
    public UILabel Header;
    public UILabel Subheader;
    public UILabel BadgeName;
    public UILabel CarName;
    public UILabel Next;

    /// <summary>
    /// Both arrays are indexed by step, from Badge1 at 0 to Badge5 at 4, so each needs at least
    /// five entries in that order.
    /// </summary>
    public GameObject[] badges;
    public GameObject[] cars; 

    public void SetMission(Progress.MissionMadness mm) {
	    // Everything is hidden first, so only the pair chosen below stays visible after repeated
	    // calls.
	    foreach (var picture in cars) { picture.SetActive(false); }
	    foreach (var picture in badges) { picture.SetActive(false); }

	    // -1 means no picture pair; the golden car and the default case keep it.
	    int mmStep = -1;
	    switch(mm) {
		    case Progress.MissionMadness.Badge1:
			    Header.text = "CONGRATULATIONS!";
			    Subheader.text = "You completed your first mission by clicking the button to join AND\nyou earned an exclusive car plus the GOLDEN ENGINE badge!";
			    BadgeName.text = "GOLDEN ENGINE BADGE";
			    CarName.text = "QUICK N SIK";
			    Next.text = "It get’s more challenging now…";
			mmStep = 0; break;
		    case Progress.MissionMadness.Badge2:
			    Header.text = "CONGRATULATIONS!";
			    Subheader.text = "You completed Mission 2 and earned yourself an exclusive car\nplus the GOLDEN RIMS badge!";
			    BadgeName.text = "GOLDEN RIMS BADGE";
			    CarName.text = "BONE SHAKER";
			    Next.text = "Looks like you’re on a roll…";
			mmStep = 1; break;
		    case Progress.MissionMadness.Badge3:
			    Header.text = "NICE JOB!";
			    Subheader.text = "You completed Mission 3! You’re getting the hang of this and\nyou earned an exclusive car plus the GOLDEN CHASSIS badge!";
			    BadgeName.text = "GOLDEN CHASSIS BADGE";
			    CarName.text = "TRIUMPH TR6";
			    Next.text = "That Golden Car is calling your name…";
			mmStep = 2; break;
		    case Progress.MissionMadness.Badge4:
			    Header.text = "WAY TO GO!";
			    Subheader.text = "You completed Mission 4! You earned an exclusive car AND\nthe GOLDEN SPOILER badge! Sweet.";
			    BadgeName.text = "GOLDEN SPOILER BADGE";
			    CarName.text = "'06 DODGE VIPER SRT10";
			    Next.text = "There’s no stopping you…";
			mmStep = 3; break;
		    case Progress.MissionMadness.Badge5:
			    Header.text = "YOU DID IT! CONGRATULATIONS!";
			    Subheader.text = "You completed your mission and you earned an exclusive car\nplus the GOLDEN STEERING WHEEL badge! Awesome!";
			    BadgeName.text = "GOLDEN STEERING WHEEL BADGE";
			    CarName.text = "’66 CHEVY NOVA";
			    Next.text = "But that’s not all...";
			mmStep = 4; break;
		    case Progress.MissionMadness.GoldenCar:
			    Header.text = "YOU RULE!";
			    Subheader.text = "You completed all the missions and you earned the GOLDEN QUICK N SIK car!\nThis one-of-a-kind ride will race on all terrains in Hot Wheels SHOWDOWN and earn you mega points! Congratulations!";
			    BadgeName.text = string.Empty;
			    CarName.text = "GOLDEN QUICK N SIK";
			    Next.text = string.Empty;
			// No mmStep is set here, so the golden car is shown with texts only.
			break;
		    default:
			    Header.text = string.Empty;
				Subheader.text = string.Empty;
				BadgeName.text = string.Empty;
				CarName.text = string.Empty;
				Next.text = string.Empty;
				// Unknown values clear every label and log an error instead of throwing.
				UnityEngine.Debug.LogError("MMRewardCtrl: unknown case" + mm);
				break;
	    }
	    // With step 3, for example, the fourth car and the fourth badge are shown.
	    if(mmStep >= 0) {
		    cars[mmStep].SetActive(true);
		    badges[mmStep].SetActive(true);
	    }
    }
}
