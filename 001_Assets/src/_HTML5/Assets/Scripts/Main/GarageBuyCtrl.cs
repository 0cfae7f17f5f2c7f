/*
 * Runs a garage purchase panel where the player picks a vehicle series and a price tier, then
 * confirms to buy a random car that matches both and is not yet owned. Awake builds tier and
 * screen lookup tables from the inspector fields. OnEnable resets the panel to the City series,
 * tier A and the main screen. ButtonClick routes button names to the series filter, the tier
 * selection, closing, or GarageBuy. GarageBuy checks coins and stock, unlocks the car, charges for
 * it, reports the purchase and shows the success screen.
 */
using UnityEngine;
using System.Collections.Generic;

using System.Linq;
using eltero;

public class GarageBuyCtrl : MonoBehaviour {

	/// <summary>
	/// Written only by FilterCars and read when the purchase is confirmed, so the purchase uses
	/// whichever series toggle was last chosen.
	/// </summary>
	private CarResourceManager.VehicleSeries currentSeries;

	public enum Tiers
	{
		tier_a,
		tier_b,
		tier_c,
		tier_d,
		tier_e
	};

	private Tiers currentTier;

	public GameObject mainScreen;
	public GameObject successScreen;
	public GameObject failureScreen;

	public GameObject failureText;

	public GameObject successCarSprite;
	public GameObject successCarText;

	public GameObject tierAButton;
	public GameObject tierBButton;
	public GameObject tierCButton;
	public GameObject tierDButton;
	public GameObject tierEButton;

	public GameObject tierACostText;
	public GameObject tierBCostText;
	public GameObject tierCCostText;
	public GameObject tierDCostText;
	public GameObject tierECostText;

	/// <summary>
	/// These tables are filled once in Awake with Add, which throws on a duplicate key, so entries
	/// must not be added again elsewhere.
	/// </summary>
	private Dictionary<Tiers, GameObject> tierButtons = new Dictionary<Tiers, GameObject>();
	private Dictionary<Tiers, GameObject> tierCostTexts = new Dictionary<Tiers, GameObject>();
	private Dictionary<Tiers, int> tierCosts = new Dictionary<Tiers, int>();

	private Dictionary< string, GameObject> screens = new Dictionary<string,GameObject>();

	// Use this for initialization
	void Awake () {
		
		tierButtons.Add(Tiers.tier_a, tierAButton);
		tierButtons.Add(Tiers.tier_b, tierBButton);
		tierButtons.Add(Tiers.tier_c, tierCButton);
		tierButtons.Add(Tiers.tier_d, tierDButton);
		tierButtons.Add(Tiers.tier_e, tierEButton);

		tierCostTexts.Add(Tiers.tier_a, tierACostText);
		tierCostTexts.Add(Tiers.tier_b, tierBCostText);
		tierCostTexts.Add(Tiers.tier_c, tierCCostText);
		tierCostTexts.Add(Tiers.tier_d, tierDCostText);
		tierCostTexts.Add(Tiers.tier_e, tierECostText);

		// Prices fall from tier A to tier E, for example 250000 coins for A down to 1500 for E.
		tierCosts.Add(Tiers.tier_a, 250000);
		tierCosts.Add(Tiers.tier_b, 50000);
		tierCosts.Add(Tiers.tier_c, 10000);
		tierCosts.Add(Tiers.tier_d, 2500);
		tierCosts.Add(Tiers.tier_e, 1500);

		screens.Add("main", mainScreen);
		screens.Add("success", successScreen);
		screens.Add("failure", failureScreen);
	}

	void OnEnable()
	{
		currentSeries = CarResourceManager.VehicleSeries.City;

		// Every enable starts from tier A, so a tier chosen during an earlier visit is not kept.
		SelectTier(Tiers.tier_a);

		foreach(KeyValuePair<Tiers, GameObject> tierCostPair in tierCostTexts)
		{
			// Every cost label needs a TextMesh, and every tier in tierCostTexts must also have a
			// price in tierCosts, or the lookup throws.
			tierCostPair.Value.GetComponent<TextMesh>().text = Language.FormatInteger(tierCosts[tierCostPair.Key]);
		}

		Go("main");

		FilterCars(CarResourceManager.VehicleSeries.City);
	}

	private void FilterCars(CarResourceManager.VehicleSeries series)
	{
		// Each toggle is passed true only when its series matches, so one of the four lights up
		// and the rest switch off.
		BroadcastMessage("OBROZOToggle", new OBROZOToggleBehavior.toggle("CarCitySelectorToggle", series == CarResourceManager.VehicleSeries.City));
		BroadcastMessage("OBROZOToggle", new OBROZOToggleBehavior.toggle("CarRaceSelectorToggle", series == CarResourceManager.VehicleSeries.Race));
		BroadcastMessage("OBROZOToggle", new OBROZOToggleBehavior.toggle("CarWorkshopSelectorToggle", series == CarResourceManager.VehicleSeries.Workshop));
		BroadcastMessage("OBROZOToggle", new OBROZOToggleBehavior.toggle("CarOffroadSelectorToggle", series == CarResourceManager.VehicleSeries.Offroad));

		this.currentSeries = series;
	}

	private void SelectTier(Tiers tier)
	{
		currentTier = tier;

		foreach(KeyValuePair<Tiers, GameObject> tierButtonPair in tierButtons)
		{
			// Marks only the button for the chosen tier as selected and clears the other four.
			tierButtonPair.Value.GetComponent<OBROZOButtonBehavior>().Selected(tierButtonPair.Key == tier);
		}
	}

	public string TierString(Tiers tier)
	{
		switch(tier)
		{
			case Tiers.tier_a:
				return "A";

			case Tiers.tier_b:
				return "B";

			case Tiers.tier_c:
				return "C";

			case Tiers.tier_d:
				return "D";

			case Tiers.tier_e:
				return "E";

			// Values outside the five declared tiers map to "ZZ" instead of throwing.
			default:
				return "ZZ";
		}
	}

	private void GarageBuy(CarResourceManager.VehicleSeries series, Tiers tier)
	{
		Progress.PlayerState ps = Progress.player_state();

		List<string> cars = new List<string>();

		// ToString gives the enum name, such as "tier_b" and not "B", so a car's tier property
		// must use these names to be matched.
		string tierString = tier.ToString();

		foreach (string carid in CarResourceManager.car_ids_not_excluded)
		{
			CarResourceManager.Properties props = CarResourceManager.properties(carid);

			if (props.vehicle_series == series && props.tier == tierString)
			{
				cars.Add(carid);
			}
		}

		// Remove any owned cars from the selection list.
		
		cars = new List<string>(cars.Except(Progress.cars_available()));

		// Enough coins?
		// Cars left to buy?
		
				 
		if (ps.coins < tierCosts[tier])
		{
			// The coin check comes before the stock check, so a player short of coins sees
			// NOT_ENOUGH_COINS even when the tier has no cars left.
			Go("failure", "NOT_ENOUGH_COINS");
			return;
		}

		if (cars.Count == 0)
		{
			Go("failure", "GARAGE_NO_TIER");
			return;
		}

		// The upper bound of the int Random.Range is exclusive, so with 3 candidates the index is
		// 0, 1 or 2.
		string carId = cars[Random.Range(0, cars.Count)];
		Progress.CarState carState = Progress.car_state(carId);
		carState.unlocked = true;
		Progress.set_car_state(carId, carState);
		CarResourceManager.Properties carProperties = CarResourceManager.properties(carId);

		// Charges the same player state read at the start; for example, 60000 coins minus 50000
		// for tier B leaves 10000.
		ps.coins -= tierCosts[tier];
		Progress.set_player_state(ps);

		RewardsLogic.car_purchased(carId);

		GoopManager.VehicleUnlockEvent v;
		v = new GoopManager.VehicleUnlockEvent();
		v.vehicle_id = carId;
		v.vehicle_scanned = "0";
		v.vehicle_code_entry = "0";
		// The unlock event flags this car as purchased and leaves the scanned, code-entry and
		// rewarded flags at "0".
		v.vehicle_purchased = "1";
		v.vehicle_rewarded = "0";
		v.input_error = string.Empty;
		v.input_time = 0;
		GoopManager.instance.send_vehicle_unlock(v, null);

		Go("success");

		// Asks ancestor objects to refresh the garage car list and show the new car.
		gameObject.SendMessageUpwards("GarageUpdateCars");
		gameObject.SendMessageUpwards("GarageShowCar", carId);

		// Pop a car on the screen

		if (successCarSprite.GetComponent<SpriteRenderer>().sprite != null)
		{
			// Returns the sprite from the previous purchase to the manager before loading a new
			// one.
			AssetBundleManager.Instance.return_sprite( successCarSprite.GetComponent<SpriteRenderer>().sprite );
		}

		// The load returns a sprite at once and may call back later with an updated one. If the
		// panel has been hidden by then, the late sprite is handed straight back instead of being
		// shown.
		Sprite assetBundleSprite = AssetBundleManager.Instance.load_car_garage_sprite(carId, (updated_sprite) =>
		{
			if (gameObject.activeInHierarchy)
			{
				successCarSprite.GetComponent<CarImagePreview>().Set(updated_sprite, false);
			}
			else
			{
				AssetBundleManager.Instance.return_sprite( updated_sprite );
			}
		},
		() =>
		{
			successCarSprite.GetComponent<CarImagePreview>().LoadFailed();
		});
		// Shows the sprite returned at once, with a flag saying whether a thumbnail was loaded in
		// place of the garage texture.
		successCarSprite.GetComponent<CarImagePreview>().Set(assetBundleSprite, AssetBundleManager.Instance.was_thumbnail_loaded_instead_of_car_garage_texture());

		successCarText.GetComponent<TextMesh>().text = carProperties.name;

		TealiumManager.SendCarPurchaseEvent(carId, tierCosts[tier]);
	}

	private void ButtonClick(string buttonName)
	{
		switch(buttonName)
		{
			case "CarCitySelectorButton":
				FilterCars(CarResourceManager.VehicleSeries.City);
			break;

			case "CarRaceSelectorButton":
				FilterCars(CarResourceManager.VehicleSeries.Race);
			break;

			case "CarWorkshopSelectorButton":
				FilterCars(CarResourceManager.VehicleSeries.Workshop);
			break;

			case "CarOffroadSelectorButton":
				FilterCars(CarResourceManager.VehicleSeries.Offroad);
			break;

			case "GarageBuyTierAButton":
				SelectTier(Tiers.tier_a);
			break;

			case "GarageBuyTierBButton":
				SelectTier(Tiers.tier_b);
			break;

			case "GarageBuyTierCButton":
				SelectTier(Tiers.tier_c);
			break;

			case "GarageBuyTierDButton":
				SelectTier(Tiers.tier_d);
			break;

			case "GarageBuyTierEButton":
				SelectTier(Tiers.tier_e);
			break;

			case "GarageBuyCloseButton":
			case "GarageBuyCancelButton":
				this.gameObject.SetActive(false);

				// After closing, the mission overlay opens only while mission alerts are pending.
				if (RewardsLogic.mission_madness_alert_count > 0)
				{
					NavCtrl.Get().overlay("missionmadness");
				}
			break;

			case "GarageBuyConfirmButton":
				GarageBuy(currentSeries, currentTier);
			break;
		}
	}

	private void Go(string screenName, string token = "")
	{
		foreach(KeyValuePair<string, GameObject> screen in screens)
		{
			screen.Value.SetActive(screen.Key == screenName);
		}

		// The failure text is changed only when a token is given, so calling Go("failure") with no
		// token keeps the previous message.
		if (screenName == "failure" && token != string.Empty)
		{
			failureText.GetComponent<OBROZOText>().localizationToken = token;
		}
	}
}
