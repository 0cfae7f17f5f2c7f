/*
 * Drives the collect flow, where a player redeems a car by scanning a QR code or typing a key
 * code. Button names passed to ButtonClick switch between the screens registered in Awake. Each
 * input path looks up a car id and hands it to Reward, which updates saved progress and coins,
 * sends analytics and shows the success, coins or failure screen. Go is the one switch for
 * screens, and it records in useQr which input method was last chosen so the try-again button can
 * reuse it. inputStartTime is set when an input starts and becomes the input_time reported with
 * each unlock event. In tutorial mode only certain buttons can be clicked and only the tutorial
 * car's key code is accepted.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using eltero;

public class CollectCtrl : OBROZOController {
	public GameObject collectMethod;
	public GameObject collectScan;
	public GameObject collectKeycode;
	public GameObject collectSuccess;
	public GameObject collectFailure;
	public GameObject collectCoins;
	public GameObject collectedCarFailureText;
	public GameObject keycodeField;
	public GameObject background;
	public GameObject qrButton;
	public GameObject keycodeButton;
	public GameObject keycodeErrorText;
	public GameObject qrCodeTutorialPrefab;
	public GameObject qrCodeTutorialOverlay;
	/// <summary>
	/// Coins granted instead of a car when the redeemed car's properties mark it as excluded; this
	/// amount is also shown on the coins screen.
	/// </summary>
	public int unavailable_coins_amount;
	public GameObject unavailable_coins_text;
	public GameObject keycodeNGUI;
	public UIInput keycodeNGUIinput;
	public GameObject helpButton;

	/// <summary>
	/// Maps screen names to root objects and is filled in Awake; Go activates only the entry whose
	/// key matches.
	/// </summary>
	private Dictionary<string, GameObject> screens = new Dictionary<string, GameObject>();
	/// <summary>
	/// Holds the last scanner payload; Scan clears it so onScannerEvent can tell a scanner closed
	/// with no result from one that delivered a code.
	/// </summary>
	private string dataStr;
	private bool useQr;
	private float inputStartTime;
	private static Dictionary<string, int> ep;

	static string tutorial_car_id = "bff43";
	public static string TutorialCarId() {
		return tutorial_car_id;
	}

	private void AnimateIn() {
		gameObject.BroadcastMessage("OBROZOAnimateIn", SendMessageOptions.DontRequireReceiver);
	}

	private void AnimateOut() {
		gameObject.BroadcastMessage("OBROZOAnimateOut", SendMessageOptions.DontRequireReceiver);
	}

	private void ButtonClick(string buttonName) {
		switch (buttonName) {
		case "CollectKeyCodeButton":
			if (Tutorial.Active()) {
				// While the tutorial runs, only the keycode OK button stays clickable.
				OBROZOButtonBehavior.SetPermittedButtons(new string[]{"CollectKeycodeOkButton"});
				NavCtrl.Get().ShowTutorialText();
				NavCtrl.Get().SetTutorialText("TUT_KEYCODE");
			}
			// Timing for key code entry starts here and is read by CheckKeycode.
			inputStartTime = Time.realtimeSinceStartup;
			Go("keycode");
			keycodeErrorText.SetActive(false);
			break;
		case "CollectQrCodeHelpButton":
			qrCodeTutorialOverlay.SetActive(true);
			{
			GameObject tut = Instantiate(qrCodeTutorialPrefab) as GameObject;
			tut.SetActive(true);
			// QRIntroHelp calls this from its OnDisable, so the overlay is hidden and the instance
			// destroyed once the intro stops.
			tut.GetComponent<QRIntroHelp>().doneDelegate = delegate {
				qrCodeTutorialOverlay.SetActive(false);
				Destroy(tut);
			};
			}
			break;
		case "CollectQrCodeButton":
			// China builds skip the intro animation and open the scanner at once; elsewhere the
			// scanner opens only after the intro's doneDelegate fires.
			if (HWConfig.china) {
				Go("scan");
				Scan();
			} else {
			qrCodeTutorialOverlay.SetActive(true);
			GameObject tut = Instantiate(qrCodeTutorialPrefab) as GameObject;
			tut.SetActive(true);
			tut.GetComponent<QRIntroHelp>().doneDelegate = delegate {
				qrCodeTutorialOverlay.SetActive(false);
				Destroy(tut);
				Go("scan");
				Scan();
				};
			}
			break;
		case "CollectKeycodeOkButton":
			if (Tutorial.Active()) {
				// In the tutorial only the lowercased tutorial car id is accepted; any other input
				// shows the error and returns before CheckKeycode, so no reward or analytics are
				// sent.
				if (keycodeField.GetComponent<UIInput>().value != TutorialCarId().ToLower()) {
					keycodeErrorText.SetActive(true);
					return;
				}
				keycodeErrorText.SetActive(false);
				Tutorial.Finish();
				NavCtrl.Get().HideTutorialText();
				TealiumManager.SendTutorialEvent("keycoded");
			}
			CheckKeycode();
			break;
		case "CollectFailureTryAgainButton":
			// The last Go to scan or keycode set useQr, so the retry reopens the same input
			// method.
			if (useQr) {
				Go("scan");
				Scan();
			} else {
				inputStartTime = Time.realtimeSinceStartup;
				Go("keycode");
			}
			break;
		case "CollectCloseButton":
			NavCtrl.Get().back();
			break;
		case "CollectKeycodeCancelButton":
			Go("method");
			break;
		}
	}

	/// <summary>
	/// Switches the visible screen, and a name not in screens hides every screen. Choosing scan or
	/// keycode also records useQr, and choosing keycode notifies the tutorial of a keycode click.
	/// </summary>
	private void Go(string screenName) {
		if (screenName == "scan") {
			useQr = true;
		} else if (screenName == "keycode") {
			useQr = false;
			NavCtrl.Get().TutorialActionEvent(TutorialCtrl.Actions.KeycodeClick);
		}
		// The background is shown on every screen except method.
		background.SetActive(screenName != "method");
		keycodeNGUI.SetActive(screenName == "keycode");
		foreach (KeyValuePair<string, GameObject> entry in screens) {
			entry.Value.SetActive(entry.Key == screenName);
		}
	}

	/// <summary>
	/// Screens must be registered before the first Go, which OnEnable calls; Dictionary.Add throws
	/// if a name is added twice.
	/// </summary>
	private void Awake() {
		screens.Add("method", collectMethod);
		screens.Add("scan", collectScan);
		screens.Add("keycode", collectKeycode);
		screens.Add("success", collectSuccess);
		screens.Add("failure", collectFailure);
		screens.Add("coins", collectCoins);
		keycodeNGUI.SetActive(false);
	}

	private void OnDisable() {
		if (keycodeNGUI != null)
			keycodeNGUI.SetActive(false);
	}

	private void OnEnable() {
		// Each time the panel opens it resets to the method screen, hides the QR help button on
		// China builds and clears the typed key code.
		helpButton.SetActive(!HWConfig.china);
		Go("method");
		qrCodeTutorialOverlay.SetActive(false);
		if (Tutorial.Active()) {
			if (Tutorial.Step() == Tutorial.Steps.GoToKeyCode) {
				OBROZOTween.DarkenButton(qrButton);
				OBROZOTween.EmphasizeButton(keycodeButton);
			}
			OBROZOButtonBehavior.SetPermittedButtons(new string[]{"CollectKeyCodeButton"});
			NavCtrl.Get().ShowTutorialText();
			NavCtrl.Get().SetTutorialText("TUT_GO_KEYCODE");
		} else {
			OBROZOTween.ResetButton(qrButton);
			OBROZOTween.ResetButton(keycodeButton);
		}
		keycodeNGUIinput.value = String.Empty;
	}

	private void Scan() {
		// Clearing dataStr marks this scan as having no result yet, which onScannerEvent checks.
		dataStr = String.Empty;
		inputStartTime = Time.realtimeSinceStartup;
		EasyCodeScanner.launchScanner(true, "Scanning...");
	}

	private void Start() {
		EasyCodeScanner.Initialize();
		// The static scanner events are subscribed here and removed in OnDestroy, so they stop
		// calling this controller once it is destroyed.
		EasyCodeScanner.OnScannerMessage += onScannerMessage;
		EasyCodeScanner.OnScannerEvent   += onScannerEvent;
	}

	private void OnDestroy() {
		EasyCodeScanner.OnScannerMessage -= onScannerMessage;
		EasyCodeScanner.OnScannerEvent   -= onScannerEvent;
	}

	/// <summary>
	/// Redeems car_id. A car already marked scanned fails with an owned message. An excluded car is
	/// marked unlocked and scanned and pays unavailable_coins_amount. Any other car is marked
	/// scanned and pays 1000 coins, plus the S16 award when IsS16Car is true: for example, 1000 +
	/// 500 = 1500 if CoinAward returns 500. The scanned flag decides which of the event's scanned
	/// or code-entry fields is "1".
	/// </summary>
	private void Reward(string car_id, bool scanned, float input_time, string method = "qr_scanned") {
		Progress.CarState car_state = Progress.car_state(car_id);
		CarResourceManager.Properties properties = CarResourceManager.properties(car_id);
		GoopManager.VehicleUnlockEvent evnt = new GoopManager.VehicleUnlockEvent();
		evnt.vehicle_id = car_id;
		evnt.vehicle_scanned = scanned ? "1" : "0";
		evnt.vehicle_code_entry = scanned ? "0" : "1";
		evnt.vehicle_rewarded = "0";
		evnt.vehicle_purchased = "0";
		evnt.input_error = String.Empty;
		evnt.input_time = input_time;
		NavCtrl.Get().TutorialActionEvent(TutorialCtrl.Actions.CarRewarded);
		if (car_state.scanned) {
			// Excluded cars get a different already-owned message.
			collectedCarFailureText.GetComponent<OBROZOText>().localizationToken = properties.exclude ? "QR_ALREADY_EXCLUDE_SCANNED" : "QR_ALREADY_OWNED";
			TealiumManager.SendScanEvent(car_id, "fail_owned", method, eltero.MonoSingleton<Challenges>.Instance.GetWELMELORQrCode(car_id));
			evnt.input_error = "owned";
			GoopManager.instance.send_vehicle_unlock(evnt);
			TealiumManager.Tag("Unlock: SWDN Code Fail", "Games");
			Go("failure");
			return;
		}
		Progress.PlayerState player_state = Progress.player_state();
		if (properties.exclude) {
			car_state.unlocked     = true;
			car_state.scanned      = true;
			Progress.set_car_state(car_id, car_state);
			RewardsLogic.car_scanned(car_id);
			player_state.coins += unavailable_coins_amount;
			Progress.set_player_state(player_state);
			evnt.input_error = "excluded";
			GoopManager.instance.send_vehicle_unlock(evnt);
			Go("coins");
			// The amount text is filled in after Go shows the coins screen.
			unavailable_coins_text.GetComponent<TextMesh>().text = Language.FormatInteger(unavailable_coins_amount);
			NavCtrl.Get().SyncCars(true);
		} else {
			car_state.scanned      = true;
			Progress.set_car_state(car_id, car_state);
			player_state.coins += 1000;
			bool is_s16 = eltero.MonoSingleton<S16Cars>.Instance.IsS16Car(car_id);
			if (is_s16) {
				player_state.coins+= eltero.MonoSingleton<S16Cars>.Instance.CoinAward(car_id);
			}
			Progress.set_player_state(player_state);
			RewardsLogic.car_scanned(car_id);
			TealiumManager.SendScanEvent(car_id, "successful", method, eltero.MonoSingleton<Challenges>.Instance.GetWELMELORQrCode(car_id), is_s16);
			TealiumManager.Tag("Unlock: SWDN Code " + car_id, "Games");
			GoopManager.instance.send_vehicle_unlock(evnt);
			eltero.MonoSingleton<Challenges>.Instance.CarScanned();
			CarRewardCtrl.car_id = car_id;
			Go("success");
			NavCtrl.Get().SyncCars(true);
		}
	}

	private void CheckKeycode() {
		// The trimmed text is looked up, and a null id means no car matches, which leads to the
		// failure branch.
		string car_id = CarResourceManager.find_key_code(keycodeField.GetComponent<UIInput>().value.Trim());
		// Measures time since the keycode screen opened or since the previous check; the start is
		// then reset so a retry measures only the new attempt.
		float time = Time.realtimeSinceStartup - inputStartTime;
		inputStartTime = Time.realtimeSinceStartup;
		if (car_id != null) {
			Reward(car_id, false, time, "text_code_entered");
		} else {
			collectedCarFailureText.GetComponent<OBROZOText>().localizationToken = "QR_CODE_ERROR";
			GoopManager.VehicleUnlockEvent evnt = new GoopManager.VehicleUnlockEvent();
			evnt.vehicle_id = String.Empty;
			evnt.vehicle_scanned = "0";
			evnt.vehicle_code_entry = "1";
			evnt.vehicle_purchased = "0";
			evnt.vehicle_rewarded = "0";
			evnt.input_error = "input_fail";
			evnt.input_time = time;
			GoopManager.instance.send_vehicle_unlock(evnt);
			TealiumManager.SendScanEvent(String.Empty, "fail", "text_code_entered", null);
			TealiumManager.Tag("Unlock: SWDN Code Fail", "Games");
			Go("failure");
			NavCtrl.Get().TutorialActionEvent(TutorialCtrl.Actions.SMSCodeFailed);
		}
	}

	private void onScannerMessage(string data) {
		dataStr = data;
		string car_id = CarResourceManager.find_qr_code(dataStr);
		// Measures time since Scan started; the start is not reset here because each retry goes
		// through Scan again.
		float time = Time.realtimeSinceStartup - inputStartTime;
		if (car_id != null) {
			Reward(car_id, true, time, "qr_scanned");
		} else {
			collectedCarFailureText.GetComponent<OBROZOText>().localizationToken = "QR_CODE_ERROR";
			GoopManager.VehicleUnlockEvent evnt = new GoopManager.VehicleUnlockEvent();
			evnt.vehicle_id = String.Empty;
			evnt.vehicle_scanned = "1";
			evnt.vehicle_code_entry = "0";
			evnt.vehicle_purchased = "0";
			evnt.vehicle_rewarded = "0";
			evnt.input_error = "scan_fail";
			evnt.input_time = time;
			GoopManager.instance.send_vehicle_unlock(evnt);
			TealiumManager.SendScanEvent(String.Empty, "fail", "qr_scanned", null);
			Go("failure");
		}
	}

	private void onScannerEvent(string eventStr) {
		// Only a close with no scanned data returns to method; after a code is delivered, the
		// screen chosen by onScannerMessage stays.
		if (eventStr == "EVENT_CLOSED" && dataStr == String.Empty) {
			Go("method");
		}
	}
}

/// <summary>
/// Plain holder for a car's id, mix, segment, qr and description strings, all set by the
/// constructor.
/// </summary>
public class QrCar {
	public string id;
	public string mix;
	public string segment;
	public string qr;
	public string description;

	public QrCar(string id, string mix, string segment, string qr, string description) {
		this.id          = id;
		this.mix         = mix;
		this.segment     = segment;
		this.qr          = qr;
		this.description = description;
	}
}
