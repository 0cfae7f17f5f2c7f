/*
 * Shows one upgradeable car attribute as "current+pending/max" and prices the pending points.
 * SetStatValue must be called first: it resets the pending count and stores the scanned flag. Each
 * upgrade button click then adds one pending point until current plus pending reaches the max. The
 * cost is the sum of per-point prices starting at the current value, and scanned cars pay as if
 * each point were two levels lower.
 */
using UnityEngine;
using System;
using eltero;

public class UpgradeStatLineCtrl : MonoBehaviour {

	public GameObject statText;
	public GameObject upgradeDescription;
	public GameObject upgradeAmountText;
	private int statValue;
	/// <summary>
	/// This is only the starting max; SetStatValue replaces it.
	/// </summary>
	private int statMax = CarResourceManager.car_attribute_max;
	/// <summary>
	/// Points the player has added but not yet applied; they are counted on top of statValue.
	/// </summary>
	private int upgrades;

	private bool scanned;
	
	public void SetStatValue(int value, int max, bool scanned) {

		statValue = value;
		
		statMax = max;

		upgrades = 0;

		this.scanned = scanned;

		upgradeDescription.SetActive(false);

		SetUpgradeButton(value < max);

		UpdateStat();

	}

	public int UpgradeAmount() {
		return upgrades;
	}
	
	public int CurrentValue() {
		return statValue;
	}

	/// <summary>
	/// Sums the price of each pending point, starting at the current value: from 3 with two
	/// pending, unscanned, the cost is 500 + 1500 = 2000.
	/// </summary>
	public int UpgradeCost() {

		int cost = 0;
		for(int i = 0; i < upgrades; i++) {
			cost += FromPointCost(statValue + i);
		}
		return cost;

	}

	int FromPointCost(int fromPoint) {

		if(scanned) {
			// Scanned cars are priced two levels lower, never below 1: from 3 and 4 they pay 100 +
			// 250 = 350 instead of 2000.
			fromPoint = System.Math.Max(1,fromPoint - 2);

		}

		int cost = 0;
		switch(fromPoint) {
		case 8: cost = 50000; break;
		case 7: cost = 25000; break;
		case 6: cost = 10000; break;
		case 5: cost = 4500; break;
		case 4: cost = 1500; break;
		case 3: cost = 500; break;
		case 2: cost = 250; break;
		case 1: cost = 100; break;
		// Any point outside 1 to 8, including 0, gets the top price.
		default: cost = 50000; break;
		}
		return cost;
	}


	void OnEnable ()
	{
		UpdateStat ();
	}

	void UpdateStat ()
	{

		// The value is shown in orange while any upgrade is pending and in white otherwise.
		var upString = upgrades > 0 ? "<color=#FF6022>" : "<color=#FFFFFF>";

		var displayValue = upString + (statValue + upgrades).ToString() + "</color><color=#878787>/</color><color=#ffffff>" + statMax.ToString() + "</color>";
		statText.GetComponent<TextMesh>().text = displayValue;
		upgradeAmountText.GetComponent<TextMesh> ().text = Language.FormatInteger(UpgradeCost ());

	}

	void SetUpgradeButton(bool on) {

		// Child objects named by the toggle's first argument enable or disable the upgrade button.
		this.gameObject.BroadcastMessage("OBROZOToggle",new OBROZOToggleBehavior.toggle("UpgradeButtonToggle",on ));
	}

	void ButtonClick(string buttonName) {

		switch(buttonName) {
		case "UpgradeStatLineButton":
			if(statValue + upgrades < statMax) {

				upgradeDescription.SetActive(true);

				upgrades++;
				UpdateStat();


				// The button is switched off once the pending total reaches the max.
				SetUpgradeButton(statValue + upgrades < statMax);
			}
			break;
		}

	}

}
