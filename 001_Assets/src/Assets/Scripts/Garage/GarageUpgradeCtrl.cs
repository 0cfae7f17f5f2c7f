/*
 * Drives the garage upgrade panel for one car. Four stat lines, keyed by stat name, show the car's
 * current attributes and collect the upgrade amounts the player picks. Three screens (main,
 * success, failure) are switched so that exactly one is shown at a time. SetCurrentCar must only
 * be called after Awake has filled the dictionaries, because UpdateStats indexes them. A confirm
 * click adds up the line costs and shows failure when coins fall short; otherwise it deducts the
 * coins, applies the chosen amounts to the car, saves both states and tells ancestors to refresh
 * their car stats.
 */
using UnityEngine;
using System.Collections.Generic;

public class GarageUpgradeCtrl : MonoBehaviour
{
	/// <summary>
	/// Maps each stat name to its line control; UpdateStats and PurchaseUpgrades index these exact
	/// keys, so renaming one means changing every use.
	/// </summary>
	private Dictionary<string, UpgradeStatLineCtrl> ctrls = new Dictionary<string, UpgradeStatLineCtrl> ();
	private Dictionary<string, GameObject> screens = new Dictionary<string, GameObject> ();
	
	public GameObject mainScreen;
	public GameObject successScreen;
	public GameObject failureScreen;
	
	public GameObject speedUpgradeLine;
	public GameObject durabilityUpgradeLine;
	public GameObject accelerationUpgradeLine;
	public GameObject steeringUpgradeLine;

	private string car_id;

	public void SetCurrentCar (string cid)
	{
		car_id = cid;
		UpdateStats();
	}

	void Awake ()
	{
		ctrls.Add ("speed", speedUpgradeLine.GetComponent<UpgradeStatLineCtrl>());
		ctrls.Add ("durability", durabilityUpgradeLine.GetComponent<UpgradeStatLineCtrl>());
		ctrls.Add ("acceleration", accelerationUpgradeLine.GetComponent<UpgradeStatLineCtrl>());
		ctrls.Add ("steering", steeringUpgradeLine.GetComponent<UpgradeStatLineCtrl>());
		
		screens.Add("main", mainScreen);
		screens.Add("success", successScreen);
		screens.Add("failure", failureScreen);
	}

	/// <summary>
	/// Each time the panel is shown it returns to the main screen, hiding any earlier success or
	/// failure result.
	/// </summary>
	void OnEnable ()
	{
		Go ("main");
	}

	void UpdateStats ()
	{
		int maxStat = CarResourceManager.car_attribute_max;
		
		Progress.CarState car = Progress.car_state(car_id);
		Progress.CarAttributes attribs = car.attribs;
		
		ctrls["speed"].SetStatValue (attribs.speed, maxStat, car.scanned);
		ctrls["durability"].SetStatValue (attribs.durability, maxStat, car.scanned);
		ctrls["acceleration"].SetStatValue (attribs.acceleration, maxStat, car.scanned);
		ctrls["steering"].SetStatValue (attribs.steering, maxStat, car.scanned);
	}

	void PurchaseUpgrades ()
	{
		int totalCost = 0;
		Progress.PlayerState player = Progress.player_state();
		Progress.CarState car = Progress.car_state (car_id);

		foreach (KeyValuePair<string, UpgradeStatLineCtrl> line in ctrls)
		{
			totalCost += line.Value.UpgradeCost();
		}

		// With no upgrade selected on any line, the click does nothing and no screen changes.
		if (totalCost == 0) return;

		// Example: lines costing 300 and 200 give 500; with 450 coins the failure screen shows and
		// no state is changed.
		if (totalCost > player.coins)
		{
			Go ("failure");
		}
		else
		{
			foreach (KeyValuePair<string, UpgradeStatLineCtrl> line in ctrls)
			{
				// Only lines with a chosen amount send an upgrade event, each with its own cost
				// and current value.
				if(line.Value.UpgradeAmount() > 0)
				{
					TealiumManager.SendUpgradeEvent(line.Key, car_id, line.Value.UpgradeCost(), line.Value.CurrentValue());
				}
			}

			player.coins -= totalCost;
			Progress.set_player_state (player);
		
			// The constructor order is speed, acceleration, steering, durability, which is not the
			// order used in Awake.
			Progress.CarAttributes delta = new Progress.CarAttributes(ctrls["speed"].UpgradeAmount(),
			                                                      ctrls["acceleration"].UpgradeAmount(),
			                                                      ctrls["steering"].UpgradeAmount(),
			                                                      ctrls["durability"].UpgradeAmount());
			car.upgrade (delta);
			Progress.set_car_state (car_id, car);
			RewardsLogic.car_upgraded(car_id);
			// Calls UpdateCarStats on components of this object and its ancestors so they can
			// redraw with the upgraded values.
			gameObject.SendMessageUpwards ("UpdateCarStats");

			Go ("success");
		}
	}

	void ButtonClick (string buttonName)
	{
		switch (buttonName) {

		case "GarageUpgradeCloseButton":
		case "GarageUpgradeCancelButton":
			gameObject.SetActive (false);
			break;

		case "GarageUpgradeConfirmButton":
			PurchaseUpgrades();
			break;
		}
	}

	void Go (string screenName)
	{
		foreach (KeyValuePair<string, GameObject> screen in screens)
			screen.Value.SetActive ((screen.Key == screenName));
	}
}
