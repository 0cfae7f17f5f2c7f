/*
 * Drives a garage screen where the player pages through unlocked cars, views and buys stat
 * upgrades, and leaves for scanning, the collection or a race. The list of available cars comes
 * from Progress, and the selected id is persisted through UserData and pushed to track.Config on
 * every change, so the race scene uses the car picked here. Two car objects take turns: each
 * change loads the new car's sprite into the hidden one and tweens it in while the visible one
 * tweens out. OnEnable rebuilds the state and subscribes to swipes, and OnDisable undoes that and
 * clears the static challenge car. Upgrades are a two-step flow: ShowUpgradeConfirm records which
 * attribute was picked, and UpgradeConfirm charges coins for it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using eltero;

public class GarageController : OBROZOController {
  #region car scan
  public void GoScan() {
    NavCtrl.Get().go("collect");
  }
  #endregion

  #region race track

  /// <summary>
  /// Static, so it outlives a single garage instance; set through setForFastFourChallenge and
  /// cleared in OnDisable, which limits challenge mode to one visit of the garage.
  /// </summary>
  private static string fastFourChallengeModeCar;

  public void GoRace() {
    // With a challenge car set, environment selection is skipped and the track loads straight
    // away, using the car and track chosen by ConfigForFastFourChallenge.
    if (fastFourChallengeModeCar != null) {
      ConfigForFastFourChallenge(fastFourChallengeModeCar);
      Loader.load_track();
    } else {
      NavCtrl.Get().go("environment");
    }
  }

  private static void ConfigForFastFourChallenge(string fastFourCarId) {
    var car = CarResourceManager.properties(fastFourCarId);
    // The car's series name is matched, ignoring case, to an Environment member of the same name;
    // Enum.Parse throws if no member has that name.
    var environment = (TrackResourceManager.Environment)Enum.Parse(typeof(TrackResourceManager.Environment), car.vehicle_series.ToString(), true);
    string trackId = MostAdvancedUnlockedTrack(environment);
    track.Config.set_for_ff_challenge(trackId, fastFourCarId);
  }

  /// <summary>
  /// Returns the last id in the environment's track order that also appears in the unlocked list,
  /// so the order of TrackResourceManager.track_ids decides what counts as most advanced; if none
  /// is unlocked it logs an error and returns an empty string.
  /// </summary>
  private static string MostAdvancedUnlockedTrack(TrackResourceManager.Environment env) {
    string mostAdvanced = string.Empty;
    var unlockedTracks = new HashSet<string>(Progress.tracks_available());
    foreach (var track_id in TrackResourceManager.track_ids(env)) {
      if (unlockedTracks.Contains(track_id)) {
        mostAdvanced = track_id;
      }
    }
    if (string.IsNullOrEmpty(mostAdvanced)) {
      Debug.LogError("Could not find MostAdvancedUnlockedTrack for: " + env);
    }
    return mostAdvanced;
  }

  #endregion

  #region all cars

  public void GoCollection() {
    NavCtrl.Get().go("cars");
  }

  #endregion

  #region cycle cars and slide

  public Vector2 carPosition;
  int currentCarIndex = 0;

  /// <summary>
  /// Steps the index by +1 and slides with "right"; CarRight mirrors this with -1 and "left".
  /// SetCurrentCar must run before CycleCar, because CycleCar loads the sprite for whatever
  /// currentCarId is at that point.
  /// </summary>
  public void CarLeft() {
    // Set for easeSpeed seconds after each cycle, so taps or swipes during the tween are ignored.
    if (cycleDisabled) { return; }
    SetCurrentCar(1);
    CycleCar("right");
    HideUpgradeConfirm();
    HideErrorModal();
    HandleS16ForCarChange(currentCarId);
  }

  public void CarRight() {
    if (cycleDisabled) { return; }
    SetCurrentCar(-1);
    CycleCar("left");
    HideUpgradeConfirm();
    HideErrorModal();
    HandleS16ForCarChange(currentCarId);
  }

  /// <summary>
  /// True only from a press on GarageCarDrag until 0.1 s after its release (see ButtonClick and
  /// NoSwipes), so swipes that do not start on the car area change nothing.
  /// </summary>
  private bool swipe_permitted;

  #endregion

  #region NGUI stuff

  public GameObject garageNGUI;

  public GameObject upgradeButton;
  public GameObject upgradeText;

  public GameObject errorModal;

  public GameObject collectionCountText;

  public GameObject statDurability;
  public GameObject statAcceleration;
  public GameObject statSteering;
  public GameObject statSpeed;

  private UILabel statDurabilityText;
  private UILabel statAccelerationText;
  private UILabel statSteeringText;
  private UILabel statSpeedText;

  public GameObject bonusText;

  public GameObject segmentText;

  public GameObject statsOverlay;
  public GameObject upgradeOverlay;
  public GameObject buyOverlay;
  public GameObject leaderboardOverlay;

  public GameObject scannedCarParticles;

  /// <summary>
  /// Button names are matched by substring in this order: "accel", "speed", "steer", with anything
  /// else treated as durability. The chosen attribute is stored in upgradeAttribute for
  /// UpgradeConfirm.
  /// </summary>
  public void ShowUpgradeConfirm(GameObject button) {
    var carState = Progress.car_state (currentCarId);
    HideErrorModal ();
    int currentUpgradeAmount;
    if (button.name.ToLower ().Contains ("accel")) {
      currentUpgradeAmount = carState.attribs.acceleration;
      upgradeAttribute = "acceleration";
    } else if (button.name.ToLower().Contains("speed")) {
      currentUpgradeAmount = carState.attribs.speed;
      upgradeAttribute = "speed";
    } else if (button.name.ToLower().Contains("steer")) {
      currentUpgradeAmount = carState.attribs.steering;
      upgradeAttribute = "steering";
    } else {
      currentUpgradeAmount = carState.attribs.durability;
      upgradeAttribute = "durability";
    }

    int upgradeCost = UpgradeCost (currentCarId, upgradeAttribute);
    // Cars already at the attribute maximum get no confirm button, and any earlier one is hidden.
    if (currentUpgradeAmount >= CarResourceManager.car_attribute_max) {
      // no upgrading for you !
      HideUpgradeConfirm ();
      return;
    }
		
    upgradeButton.SetActive(true);
    upgradeText.GetComponent<UILabel>().text = Language.FormatInteger(upgradeCost);
    Vector3 pos = upgradeButton.transform.position;
    pos.y = button.transform.position.y;
    // Puts the confirm button at the same height as the pressed stat button and 0.25 world units
    // to its left.
    pos.x = button.transform.position.x - .25f;
    upgradeButton.transform.position = pos;
  }

  public void HideUpgradeConfirm() {
    upgradeButton.SetActive(false);
  }

  /// <summary>
  /// Depends on upgradeAttribute from an earlier ShowUpgradeConfirm. Before that call it is null
  /// and falls into the default case, which logs and exits. The cost is read again here from the
  /// current stat value, not taken from the label.
  /// </summary>
  public void UpgradeConfirm() {
    int upgradeCost = UpgradeCost (currentCarId, upgradeAttribute);
    var player = Progress.player_state ();
    var carState = Progress.car_state (currentCarId);

    int speedDelta = 0;
    int accelDelta = 0;
    int steerDelta = 0;
    int durabilityDelta = 0;

    // Exactly one delta becomes 1, so each confirmation raises a single attribute by one step.
    switch (upgradeAttribute) {
      case "speed":
        speedDelta = 1;
        break;
      case "acceleration":
        accelDelta = 1;
        break;
      case "steering":
        steerDelta = 1;
        break;
      case "durability":
        durabilityDelta = 1;
        break;
      default:
        Debug.LogError ("Invalid Car Attribute: attribute=" + upgradeAttribute);
        HideUpgradeConfirm ();
        return;
    }

    if (player.coins < upgradeCost) {
      ShowErrorModal ();
      HideUpgradeConfirm ();
      return;
    }

    // The coin deduction is saved before the car upgrade is saved, so the two writes happen one
    // after the other.
    player.coins -= upgradeCost;
    Progress.set_player_state (player);

    var upgradeAmount = new Progress.CarAttributes (speedDelta, accelDelta,
                                                   steerDelta, durabilityDelta);
		carState.upgrade (upgradeAmount);
    
    Progress.set_car_state (currentCarId, carState);
    RewardsLogic.car_upgraded (currentCarId);

    // Sends one tag, and only for the attribute that was raised.
    if (speedDelta > 0)
      TealiumManager.Tag ("Customize: SWDN Garage +Speed", "Games");
    if (durabilityDelta> 0)
      TealiumManager.Tag ("Customize: SWDN Garage +Tire", "Games");
    if (accelDelta > 0)
      TealiumManager.Tag ("Customize: SWDN Garage +Gear", "Games");
    if (steerDelta > 0)
      TealiumManager.Tag ("Customize: SWDN Garage +Steering", "Games");

    // Refreshes the labels so the new value and the upgrade highlight from CarStatText show at
    // once.
    UpdateCarStats ();
    HideUpgradeConfirm ();
  }

  public void ShowErrorModal() {
    errorModal.SetActive(true);
  }

  public void HideErrorModal() {
    errorModal.SetActive(false);
  }

  #endregion

  #region car count and stats

  public float easeSpeed = 0.8f;

  public string currentCarId = string.Empty;
  List<string> availableCarIds = new List<string>();

  /// <summary>
  /// Asks for the images of the current car and its immediate neighbours, at indices ±1 with
  /// wraparound, to be cached. The dictionary drops repeats: with one car all three ids match, and
  /// with two cars both neighbours match.
  /// </summary>
  private void PreloadCarSprites() {
    var preload_car_ids = new Dictionary<string, bool>();
    if (availableCarIds.Count <= 0) { return; }
		preload_car_ids.Add (currentCarId, true);
    for (int i = 1; i < 2; ++i) {
      preload_car_ids[GetAvailableCarId(currentCarIndex + i)] = true;
      preload_car_ids[GetAvailableCarId(currentCarIndex - i)] = true;
    }
    foreach (var car_id in preload_car_ids.Keys) {
      AssetBundleManager.Instance.precache_car_image(car_id);
    }
  }

  /// <summary>
  /// Finds currentCarId in the list. If it is missing, it falls back to index 0 and, when the list
  /// is not empty, to that car's id, then returns true. With an empty list the id stays as it was
  /// and the index is 0.
  /// </summary>
  private bool SetCarIndex() {
    currentCarIndex = availableCarIds.IndexOf (currentCarId);
    if (currentCarIndex == -1) {
      currentCarIndex = 0;
      if (availableCarIds.Count > 0) {
        currentCarId = availableCarIds[currentCarIndex];
      }
      return true;
    }
    return false;
  }

  public static string LoadCurrentCarId() {
    return eltero.UserData.GetString("CurrentCarId");
  }

  public static void SaveCurrentCarId(string car_id) {
    eltero.UserData.SetString("CurrentCarId", car_id);
  }

  /// <summary>
  /// Order matters: the saved id must be loaded before SetCarIndex can find it, and a saved id that
  /// is no longer available is replaced by the first car.
  /// </summary>
  public void UpdateAvailableCars() {
    availableCarIds = Progress.cars_available();
    currentCarId = LoadCurrentCarId();
    SetCarIndex();
    UpdateCarCount();
  }

  /// <summary>
  /// Wraps any index into range, for example with 5 cars index 6 gives 1 and index -1 gives 4. It
  /// returns an empty string when no cars are available.
  /// </summary>
  public string GetAvailableCarId(int index) {
    if (availableCarIds.Count == 0) {
      return string.Empty;
    }

    if (index >= availableCarIds.Count) {
      index = index % availableCarIds.Count;
    }
    while (index < 0) {
      index += availableCarIds.Count;
    }

    return availableCarIds[index];
  }

  /// <summary>
  /// direction is added to the current index, so ±1 moves to the next or previous car, wrapping at
  /// both ends.
  /// </summary>
  public void SetCurrentCar(int direction) {
    currentCarId = GetAvailableCarId(currentCarIndex + direction);
    SetCarIndex();
    SaveCurrentCarId(currentCarId);
    trackSelectCar(currentCarId);
  }

  public void SetCurrentCar(string car_id) {
    currentCarId = car_id;
    SetCarIndex();
    SaveCurrentCarId(currentCarId);
    trackSelectCar(currentCarId);
  }

  /// <summary>
  /// Copies the car's current attribute values into the track config, so upgrades bought later only
  /// reach the race after this runs again.
  /// </summary>
  public static void trackSelectCar(string car_id) {
    var carState = Progress.car_state(car_id);
    var carAttribs = carState.attribs;
    track.Config.set_player_car(car_id,
                                carAttribs.speed,
                                carAttribs.acceleration,
                                carAttribs.steering,
                                carAttribs.durability);
  }

  public static void setForFastFourChallenge(string fastFourCarId) {
    fastFourChallengeModeCar = fastFourCarId;
  }
  #endregion

  #region camera animation

  /// <summary>
  /// Maps button names to actions. The upgrade overlay is told which car to show, and a press on
  /// GaragePlay during the tutorial moves it on to environment selection before navigating.
  /// </summary>
  private void ButtonClick(string buttonName) {
    switch (buttonName) {
      case "GarageStatsButton":
        statsOverlay.SetActive(true);
        break;
      case "GarageBuyButton":
        buyOverlay.SetActive(true);
        break;
      case "GarageScoreButton":
        leaderboardOverlay.SetActive(true);
        break;
      case "LeaderboardCloseButton":
        leaderboardOverlay.SetActive(false);
        break;
      case "AchievementsCloseButton":
        break;
      case "GarageUpgradeButton":
        upgradeOverlay.SetActive(true);
        upgradeOverlay.GetComponent<GarageUpgradeCtrl>().SetCurrentCar(currentCarId);
        break;
      case "GarageAllCarsButton":
        NavCtrl.Get().go("cars");
        break;
      case "GarageCycleLeft":
        CarLeft();
        break;
      case "GarageCycleRight":
        CarRight();
        break;
      case "GaragePlay":
        if (Tutorial.Active()) {
          Tutorial.SetStep(Tutorial.Steps.SelectEnvironment);
          OBROZOButtonBehavior.ClearPermittedButtons();
          TealiumManager.SendTutorialEvent("car_picked");
        }

        NavCtrl.Get().go("environment");
        break;
      case "GarageCarDrag":
        CheckDrag();
        // Closes the swipe window 0.1 s after the drag release, giving the swipe-end event time to
        // arrive first.
        Invoke("NoSwipes", 0.1f);
        break;
    }
  }

  private void ButtonClickDown(string buttonName) {
    if (buttonName == "GarageCarDrag") {
      swipe_permitted = true;
    }
  }

  void NoSwipes() {
    swipe_permitted = false;
  }

  private void AnimateIn() {
    gameObject.BroadcastMessage("OBROZOAnimateIn", SendMessageOptions.DontRequireReceiver);
  }

  private void AnimateOut() {
    gameObject.BroadcastMessage("OBROZOAnimateOut", SendMessageOptions.DontRequireReceiver);
  }
  #endregion

  #region car sprites

  public GameObject[] carSprites = new GameObject[2];
  public GameObject[] carObjects = new GameObject[2];

  private bool cycleDisabled = false;
  
  private void CheckDrag() {
		
  }
  
  /// <summary>
  /// Runs by Invoke once the tween is done. It clears the name text on the now hidden object and
  /// preloads the new neighbours of the current car.
  /// </summary>
  private void EnableCycle() {
    cycleDisabled = false;
    if (carObjects[shownSprite == 0 ? 1 : 0] != null) {
      TextMesh textMesh = carObjects[shownSprite == 0 ? 1 : 0].GetComponentInChildren<TextMesh>();
      if (textMesh != null) {
        textMesh.text = string.Empty;
      }
    }
    PreloadCarSprites();
  }

  /// <summary>
  /// Index, 0 or 1, of the car object currently on screen; the other one is the slot used for the
  /// next car.
  /// </summary>
  int shownSprite = 0;

  /// <summary>
  /// Reuses the hidden object: its old sprite goes back to the asset manager before the new car's
  /// sprite is requested. A placeholder is shown at once, and the callback swaps in the full sprite
  /// only if the garage is still active and the same car is still selected; otherwise the late
  /// sprite is returned.
  /// </summary>
  private void CycleCar(string leftRight) {
		int hidden = (shownSprite == 0 ? 1 : 0);
    {
      var sprite_object = carObjects[hidden];
      var sprite_renderer = sprite_object.GetComponentInChildren<SpriteRenderer>();
      if (sprite_renderer.sprite != null) {
        AssetBundleManager.Instance.return_sprite(sprite_renderer.sprite);
      }

      var prev_car_id = currentCarId;
      var initial_sprite = AssetBundleManager.Instance.load_car_garage_sprite(currentCarId, (Sprite updated_sprite) => {
          if (gameObject.activeInHierarchy && currentCarId == prev_car_id) {
            sprite_object.GetComponent<CarImagePreview>().Set(updated_sprite, false);
          } else {
            AssetBundleManager.Instance.return_sprite(updated_sprite);
          }
        },
        () => {
          sprite_object.GetComponent<CarImagePreview>().LoadFailed();
        });
      sprite_object.GetComponent<CarImagePreview>().Set(initial_sprite, AssetBundleManager.Instance.was_thumbnail_loaded_instead_of_car_garage_texture());

      carObjects[hidden].transform.position = carPosition;
      OBROZOTween.EaseIn(carObjects[hidden], null, leftRight, easeSpeed);
      // The outgoing car eases out in the opposite direction, so both move the same way across the
      // screen.
      OBROZOTween.EaseOut(carObjects[shownSprite], null, leftRight == "left" ? "right" : "left", easeSpeed);
    }
    shownSprite = hidden;
    
    SetCarOffset();
		
    UpdateCarStats ();
    
    // Blocks further cycling until EnableCycle runs after easeSpeed seconds, the length of the
    // tween.
    cycleDisabled = true;
    Invoke("EnableCycle", easeSpeed);
  }

  /// <summary>
  /// Builds NGUI colour-markup text: the value is white unless the attribute was upgraded or the
  /// car is scanned, then the accent colour. For example, value 5 with max 8 gives
  /// "[FFFFFF]5[-][878787]/[-][ffffff]8[-]".
  /// </summary>
  private string CarStatText(int value, int max, int upgrade, bool scanned) {
    string color = (upgrade > 0 || scanned) ? "[FF6022]" : "[FFFFFF]";
    string maxText = "[-][878787]/[-][ffffff]" + max.ToString() + "[-]";
    return color + value + maxText;
  }

  private void UpdateCarStats() {
    var car = CarResourceManager.properties (currentCarId);
    var carState = Progress.car_state (currentCarId);
		int max = CarResourceManager.car_attribute_max;

    var carAttribs = carState.attribs;
    statDurabilityText.text = CarStatText(carAttribs.durability, max, carState.attrib_upgrades.durability, carState.scanned);
    statAccelerationText.text = CarStatText(carAttribs.acceleration, max, carState.attrib_upgrades.acceleration, carState.scanned);
    statSteeringText.text = CarStatText(carAttribs.steering, max, carState.attrib_upgrades.steering, carState.scanned);
    statSpeedText.text = CarStatText(carAttribs.speed, max, carState.attrib_upgrades.speed, carState.scanned);

    // The name goes on the object now on screen, which is why CycleCar updates shownSprite before
    // calling this.
    carObjects [shownSprite].GetComponentInChildren<TextMesh> ().text = car.name;

    if (carState.scanned) {
      scannedCarParticles.particleSystem.Play ();
      bonusText.SetActive (true);
    } else {
      scannedCarParticles.particleSystem.Clear ();
      scannedCarParticles.particleSystem.Stop ();
      bonusText.SetActive (false);
    }
    
    string environmentToken;
    // Workshop and any series not listed share the workshop token.
    switch (car.vehicle_series) {
      case CarResourceManager.VehicleSeries.City:
        environmentToken = "ENV_CITY";
        break;
      
      case CarResourceManager.VehicleSeries.Race:
        environmentToken = "ENV_RACE";
        break;
        
      case CarResourceManager.VehicleSeries.Offroad:
        environmentToken = "ENV_OFFROAD";
        break;
      
      case CarResourceManager.VehicleSeries.Workshop:
      default:
        environmentToken = "ENV_WORKSHOP";
        break;
    } 
    
    segmentText.GetComponent<OBROZOText>().localizationToken = environmentToken;
  }

  private void SetCarOffset() {
  }
  #endregion

  #region initialization

  public GameObject[] tutorialButtons = new GameObject[3];

  /// <summary>
  /// Car 0 starts at the display position and car 1 is parked off screen to the right, at twice the
  /// camera bounds' max x. The label lookups here must run before any UpdateCarStats call.
  /// </summary>
  private void Awake() {
    Bounds bounds = OBROZOTween.MainCameraBounds();
    carObjects[0].transform.position = carPosition;
    carObjects[1].transform.position = new Vector2(bounds.max.x * 2, carPosition.y);
    
    statDurabilityText = statDurability.GetComponent<UILabel>();
    statAccelerationText = statAcceleration.GetComponent<UILabel>();
    statSteeringText = statSteering.GetComponent<UILabel>();
    statSpeedText = statSpeed.GetComponent<UILabel>();

    NavCtrl.Get().EnsureCarsAvailable();

    bonusText.SetActive(false);
  }

  /// <summary>
  /// Shows a car straight away on the visible object, with no tween, using the same sprite return,
  /// load and stale-callback check as CycleCar.
  /// </summary>
  public void GarageShowCar(string car_id) {
    SetCurrentCar(car_id);

    var sprite_object = carObjects[shownSprite];
    if (sprite_object.GetComponentInChildren<SpriteRenderer>().sprite != null) {
      AssetBundleManager.Instance.return_sprite(sprite_object.GetComponentInChildren<SpriteRenderer>().sprite);
    }

    var prev_car_id = currentCarId;
    var initial_sprite = AssetBundleManager.Instance.load_car_garage_sprite(currentCarId, (Sprite updated_sprite) => {
        if (sprite_object.activeInHierarchy && currentCarId == prev_car_id) {
          sprite_object.GetComponent<CarImagePreview>().Set(updated_sprite, false);
        } else {
          AssetBundleManager.Instance.return_sprite(updated_sprite);
        }
      },
      () => {
        sprite_object.GetComponent<CarImagePreview>().LoadFailed();
      });
    sprite_object.GetComponent<CarImagePreview>().Set(initial_sprite, AssetBundleManager.Instance.was_thumbnail_loaded_instead_of_car_garage_texture());
    
    SetCarOffset();
    UpdateCarStats();
  }

  public void GarageUpdateCars() {
    UpdateAvailableCars();
  }

  private void UpdateCarCount() {
    var count_of_cars_in_game = CarResourceManager.car_ids_not_excluded.Length;
    // Shows owned cars over all cars that are not excluded, for example "12/40".
    collectionCountText.GetComponent<UILabel>().text = availableCarIds.Count.ToString() + "/" + count_of_cars_in_game.ToString();
  }

  private string upgradeAttribute;

  /// <summary>
  /// Scanned cars are priced two steps lower, but not below car_attribute_min. For example, a
  /// scanned car with speed 5 is priced as 3 (500) instead of 4500. Effective values outside 1–8
  /// and unknown attributes cost 50000.
  /// </summary>
  private int UpgradeCost(string car_id, string attribute) {
    var carState = Progress.car_state (car_id);
    int currentValue;
    switch (attribute) {
    case "speed":
      currentValue = carState.attribs.speed;
      break;
    case "acceleration":
      currentValue = carState.attribs.acceleration;
      break;
    case "steering":
      currentValue = carState.attribs.steering;
      break;
    case "durability":
      currentValue = carState.attribs.durability;
      break;  
    default:
      Debug.LogError("Invalid Car Attribute: attribute=" + attribute);
      return 50000;
    }
		
    if (carState.scanned) {
      currentValue = Math.Max (CarResourceManager.car_attribute_min, currentValue - 2);
    }

    switch (currentValue) {
      case 8: return 50000;
      case 7: return 25000;
      case 6: return 10000;
      case 5: return 4500;
      case 4: return 1500;
      case 3: return 500;
      case 2: return 250;
      case 1: return 100;
      default: return 50000;
    }
  }

  /// <summary>
  /// Rebuilds the car list, preloads sprites and shows the saved car before any other UI is set up.
  /// In the tutorial's SelectCarAndRace step, only cycling, play and drag stay pressable.
  /// </summary>
  private void OnEnable() {
    UpdateAvailableCars();

    PreloadCarSprites();

    GarageShowCar(currentCarId);

    upgradeOverlay.SetActive(false);
    buyOverlay.SetActive(false);
    scannedCarParticles.particleSystem.Stop ();
    UpdateCarStats ();

    if (Tutorial.Active()) {
      var currentTutorialStep = Tutorial.Step();
      if (currentTutorialStep == Tutorial.Steps.SelectCarAndRace) {
        foreach (var button in tutorialButtons) {
          OBROZOTween.EmphasizeButton(button);
        }

        OBROZOButtonBehavior.SetPermittedButtons(new string[]{ 
            "GarageCycleRight",
            "GarageCycleLeft",
            "GaragePlay",
            "GarageCarDrag"});
        NavCtrl.Get().ShowTutorialText();
        NavCtrl.Get().SetTutorialText("TUT_CHOOSE_CAR");
      }
    }
    
    garageNGUI.SetActive(true);
    swipe_permitted = false;
    HideUpgradeConfirm();
    HideErrorModal();
    // Paired with the removal in OnDisable, so repeated enable and disable cycles do not stack
    // handlers.
    Gesture.onSwipeEndE += OnSwipe;
    // Makes this object NGUI's fall-through receiver, so clicks that hit no widget reach OnClick
    // and close the upgrade confirm and error modal.
    UICamera.fallThrough = gameObject;


    // Starts the logo fully transparent, so the handler below only fades it in for qualifying
    // cars.
    s16Logo.color = new Color(0.0f, 0.0f, 0.0f, 0.0f);
    HandleS16ForCarChange(currentCarId);
  }

  private void OnDisable() {
    if (garageNGUI != null) {
      garageNGUI.SetActive (false);
    }
    Gesture.onSwipeEndE -= OnSwipe;
    UICamera.fallThrough = null;
    fastFourChallengeModeCar = null;
  }

  private void OnClick() {
    HideUpgradeConfirm ();
    HideErrorModal ();
  }

  /// <summary>
  /// Ignores swipes whose angle falls strictly inside 45–135 or 225–315, the near-vertical bands,
  /// and acts only on the others while swipe_permitted is set. A positive x direction is handled as
  /// GarageCycleRight.
  /// </summary>
  private void OnSwipe(SwipeInfo sw) {
    if ( (sw.angle > 45 && sw.angle < 135) ||
        (sw.angle > 225 && sw.angle < 315)) {
      return;
    }
		
    if (swipe_permitted) {
      if (sw.direction.x > 0) {
        ButtonClick("GarageCycleRight");
      } else {
        ButtonClick("GarageCycleLeft");
      }
    }
  }
  #endregion


  public SpriteRenderer s16Logo;

  void HandleS16ForCarChange(string carId) {
    StartCoroutine(HandleS16ForCarChangeCR(carId));
  }

  /// <summary>
  /// Fades the logo to transparent over 0.25 s, then, only for cars S16Cars reports, fades it to
  /// opaque white over 0.75 s. Each car change starts a new run of this coroutine.
  /// </summary>
  IEnumerator HandleS16ForCarChangeCR(string carId) {
    yield return StartCoroutine(FadeSprite(s16Logo, new Color(0.0f, 0.0f, 0.0f, 0.0f), 0.25f));

    if (S16Cars.Instance.IsS16Car(carId)) {
      yield return StartCoroutine(FadeSprite(s16Logo, new Color(1.0f, 1.0f, 1.0f, 1.0f), 0.75f));
    }
  }

  /// <summary>
  /// Blends from the sprite's colour at the start toward endColor, one step per frame; for example,
  /// with time 0.25 and 0.1 s elapsed, t is 0.4. The final assignment lands exactly on endColor
  /// even if the loop ends between frames.
  /// </summary>
  IEnumerator FadeSprite(SpriteRenderer sprite, Color endColor, float time) {
    float begTime = Time.time;
    float endTime = begTime + time;

    Color begColor = sprite.color;

    while (Time.time < endTime) {
      float t = Mathf.Clamp01((Time.time - begTime) / time);
      sprite.color = Color.Lerp(begColor, endColor, t);
      yield return null;
    }
    sprite.color = endColor;
  }
}
