/*
 * Drives the account panel's login and registration forms and switches between the login,
 * loginSuccess and register screens, showing at most one at a time. Login goes to
 * CalvirelRegistrationSystem first, then GoopDriver, then a legacy Janrain merge and a car sync
 * before the success screen appears. If that first step fails, JanrainLegacy is asked whether the
 * name belongs to an old user to merge once they register again. Registration fetches server
 * options to fill the username-part and secret-question dropdowns, validates the form locally,
 * registers, then runs the same Goop and merge steps. Username availability is checked in the
 * background as the parts change, and a taken name offers server suggestions to cycle through.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using eltero;

public class AccountCtrl : MonoBehaviour {

	/// <summary>
	/// False for web player or China configurations. OnEnable only logs an error in that case; it
	/// does not refuse to open.
	/// </summary>
	public static bool AllowLogin { get { return !HWConfig.webplayer && !HWConfig.china; } }

	/// <summary>
	/// Close reads this once and then clears it, and CheckTutorialStart reads it too. After login,
	/// "challenges" gets its own handling; any other value is just navigated to.
	/// </summary>
	public static string nextScreen;

	public GameObject loginScreen;
	public GameObject loginSuccessScreen;
	public GameObject registerScreen;
	public GameObject spinnerOverlay;
	public GameObject colliderOverlay;
	public GameObject errorText;
	public DropDownMenu formRegisterUsernameField1;
	public DropDownMenu formRegisterUsernameField2;
	public DropDownMenu formRegisterUsernameField3;
	public DropDownMenu formRegisterBirthMonth;
	public DropDownMenu formRegisterBirthDay;
	public DropDownMenu formRegisterBirthYear;
	public DropDownMenu formRegisterSecretQ;
	public GameObject formRegisterPassword;
	public GameObject formRegisterSecretA;
	public GameObject formRegisterAlternativeUsernameButton;
	public GameObject formLoginUsername;
	public GameObject formLoginPassword;

	/// <summary>
	/// Maps the names used by Go to each screen's root object; Awake fills it.
	/// </summary>
	Dictionary<string, GameObject> screens = new Dictionary<string, GameObject>();
	string currentScreen;

	/// <summary>
	/// Set only when GoRegister fetches options successfully. It is reused by the secret-question
	/// check, Register and the availability requests.
	/// </summary>
	CalvirelRegistrationSystem.RegistrationOptions registrationOptions;

	void Awake() {
		screens.Add("login", loginScreen);
		screens.Add("loginSuccess", loginSuccessScreen);
		screens.Add("register", registerScreen);

		formRegisterUsernameField1.onSelect += OnUsernameFieldSelect;
		formRegisterUsernameField2.onSelect += OnUsernameFieldSelect;
		formRegisterUsernameField3.onSelect += OnUsernameFieldSelect;

		SetupBirthdayFields();

		// No key is empty, so every screen starts hidden until OnEnable shows login.
		Go(string.Empty);
	}

	void OnEnable() {
		if (!AllowLogin)
			Debug.LogError("Account Control enabled, even though we shouldn't allow login!");

		colliderOverlay.SetActive(true);

		// Each opening starts with empty forms and no alternative-username button left from an
		// earlier visit.
		ClearForms();
		formRegisterAlternativeUsernameButton.SetActive(false);

		Go("login");
	}

	void OnDisable() {
		if (colliderOverlay != null)
			colliderOverlay.SetActive(false);

		// GoRegister rebuilds these dropdown items on each visit, so they are dropped when the
		// panel closes.
		formRegisterUsernameField1.ClearAllItems();
		formRegisterUsernameField2.ClearAllItems();
		formRegisterUsernameField3.ClearAllItems();
		formRegisterSecretQ.ClearAllItems();
	}

	public void GoRegister() {
		ShowSpinner();

		// Options are fetched on every visit to the register screen. On failure the user stays
		// where they are and only a warning is logged.
		CalvirelRegistrationSystem.GetRegistrationOptions(delegate (CalvirelRegistrationSystem.Errors errors, CalvirelRegistrationSystem.RegistrationOptions options) {
			if (errors == CalvirelRegistrationSystem.Errors.NoError) {
				registrationOptions = options;

				// Build Secret Question Options List
				var descriptionList = new List<DropDownMenu.ItemDesc>();

				// Item 0 is a prompt entry with id "-1". DoRegister parses the selected id and
				// requires it to be a key in SecretQuestions.
				descriptionList.Add(new DropDownMenu.ItemDesc() {
					id = "-1",
					labelToken = "ACC_REGISTER_SECRET_QUESTION"
				});

				foreach (var secretQ in registrationOptions.SecretQuestions) {
					descriptionList.Add(new DropDownMenu.ItemDesc() {
						id = secretQ.Key.ToString(),
						labelToken = secretQ.Value,
						noLocalization = true
					});
				}

				formRegisterSecretQ.Populate(descriptionList.ToArray(), 0);

				// Build Username Fields
				formRegisterUsernameField1.Populate(GetUsernameFieldItemDescs(options.UserNameField1Options, "ACC_REGISTER_USERNAME_PREFIX"), 0);
				formRegisterUsernameField2.Populate(GetUsernameFieldItemDescs(options.UserNameField2Options, "ACC_REGISTER_USERNAME_USERNAME"), 0);
				formRegisterUsernameField3.Populate(GetUsernameFieldItemDescs(options.UserNameField3Options, "ACC_REGISTER_USERNAME_SUFFIX"), 0);
				// Drops any pending-check flag, so the next username selection starts a fresh
				// availability check.
				formRegisterUsernameDirty = false;

				ClearRegistrationForm();
				Go("register");
				// Go just hid the spinner. It is shown again so it stays up until the three
				// username dropdowns finish PreSpawnHack.
				ShowSpinner();
				StartCoroutine(PreActivateDropdownMenuesHack(() => { HideSpinner(); }));
			} else {
				HideSpinner();
				Debug.LogWarning("AccountCTRL: couldn't get options");
			}
		});
	}

	public void GoLogin() {
		Go("login");
	}

	public void Close() {
		NavCtrl.Get().TutorialActionEvent(TutorialCtrl.Actions.AccountClose);
		gameObject.SetActive(false);
		// If the user is logged in and not on main, go to challenges with ResetHistory(true) when
		// that was requested, otherwise go to main. In every other case, just follow nextScreen if
		// it is set.
		if (NavCtrl.Get().CurrentScreen() != "main" && (NavCtrl.Get().IsLoggedIn())) {
			if (AccountCtrl.nextScreen != null && AccountCtrl.nextScreen == "challenges") {
				NavCtrl.Get().go("challenges", false);
				NavCtrl.Get().ResetHistory(true);
				AccountCtrl.nextScreen = null;
			}
			else {
				NavCtrl.Get().go("main", false);
				NavCtrl.Get().ResetHistory(false);
			}
		}
		else {
			if (AccountCtrl.nextScreen != null) {
				string screen = AccountCtrl.nextScreen;
				AccountCtrl.nextScreen = null;
				NavCtrl.Get().go(screen, false);
			}
		}
	}

	public void Login() {
		DoLogin();
	}

	public void Register() {
		DoRegister();
	}

	/// <summary>
	/// Index into alternativeUsernames. Next only ever increments it, so it is reduced modulo the
	/// length when used. With 3 entries, 0→1→2→3 shows indexes 1, 2, 0.
	/// </summary>
	int curAlternativeUsername = 0;
	public void OnNextAlternativeUsername() {
		if(alternativeUsernames != null)
			SetUsernameFields(alternativeUsernames[++curAlternativeUsername % alternativeUsernames.Length]);
	}

	/// <summary>
	/// Steps back and wraps to the last entry when it drops below zero. With 3 entries and cur=4 it
	/// becomes 3, which shows index 0.
	/// </summary>
	public void OnPrevAlternativeUsername() {
		if (alternativeUsernames != null) {
			--curAlternativeUsername;
			if (curAlternativeUsername < 0)
				curAlternativeUsername = alternativeUsernames.Length - 1;
			SetUsernameFields(alternativeUsernames[curAlternativeUsername % alternativeUsernames.Length]);
		}
	}

	void OnUsernameFieldSelect() {
		if(alternativeUsernames != null) {
			var curSelection = UserNameSelectionFromFields();
			// A valid combination outside the offered list (the user's own pick is at index 0)
			// discards the list and hides the cycling button. Incomplete selections leave it in
			// place.
			if(UserNameSelectionValid(curSelection)) {
				var isSelectedOption = false;
				foreach(var option in alternativeUsernames) {
					if(curSelection.Equals(option)) {
						isSelectedOption = true;
					}
				}
				if(!isSelectedOption) {
					alternativeUsernames = null;
					formRegisterAlternativeUsernameButton.SetActive(false);
				}
			}
		}

		// Only one check coroutine is queued at a time. The flag stays set until the coroutine
		// gets going, so selections made meanwhile are covered by its single request.
		if (!formRegisterUsernameDirty) {
			formRegisterUsernameDirty = true;
			StartCoroutine(OnUsernameFieldSelectCR());
		}
	}

	/// <summary>
	/// Also clears the error and hides the spinner. A name with no matching key hides every screen.
	/// </summary>
	void Go(string screenName) {
		ErrorText(string.Empty);
		HideSpinner();

		foreach (KeyValuePair<string, GameObject> kv in screens) {
			kv.Value.SetActive(screenName == kv.Key);
		}
	}

	void ShowSpinner() {
		spinnerOverlay.SetActive(true);
	}

	void HideSpinner() {
		spinnerOverlay.SetActive(false);
	}

	void ErrorText (string error) {
		errorText.GetComponent<UILabel>().text = error;
	}

	void ClearForms() {
		formLoginUsername.GetComponent<UIInput>().value = "";
		formLoginPassword.GetComponent<UIInput>().value = "";

		ClearRegistrationForm();
	}

	void ClearRegistrationForm() {
		formRegisterUsernameField1.Reset();
		formRegisterUsernameField2.Reset();
		formRegisterUsernameField3.Reset();
		formRegisterSecretQ.Reset();
		formRegisterPassword.GetComponent<UIInput>().value = "";
		formRegisterSecretA.GetComponent<UIInput>().value = "";
	}

	void DoLogin() {
		var username = formLoginUsername.GetComponent<UIInput>().value;
		var password = formLoginPassword.GetComponent<UIInput>().value;

		ErrorText(string.Empty);

		// Only an empty username is caught here; an empty password is left for the server to
		// reject.
		if (username.Length == 0) {
			ErrorText(Language.Get("ACC_NO_MATCH"));
			return;
		}

		ShowSpinner();

		CalvirelRegistrationSystem.Login(username, password, true, delegate(CalvirelRegistrationSystem.Errors mrsLoginError) {
			if (mrsLoginError == CalvirelRegistrationSystem.Errors.NoError) {
				// Good, success -- try logging in with Goop
				GoopManager.instance.send_calvirel_login(null);
				GoopDriver.login(CalvirelRegistrationSystem.UserName, delegate() {
					// Without a Goop session, the registration-system login is undone with Logout
					// and a generic error is shown.
					if (GoopManager.instance.has_session) {
						EnsureLegacyJanrainDataSync(delegate() {
							NavCtrl.Get().SyncCars(true, delegate {
								HideSpinner();
								Go("loginSuccess");
								NavCtrl.Get().TutorialActionEvent(TutorialCtrl.Actions.Login);
								eltero.MonoSingleton<Challenges>.Instance.Clear();
							});
						});
					} else {
						// problem logging in with Goop Service
						CalvirelRegistrationSystem.Logout();
						HideSpinner();
						ErrorText(Language.Get("GENERIC_ERROR"));
					}
				});
			} else {
				// MRS Login failed -- maybe it's a legacy user
				eltero.MonoSingleton<JanrainLegacy>.Instance.IsOldUser(username, delegate(bool isOldUserSuccess, bool isOldUser) {
					HideSpinner();
					if (isOldUserSuccess) {
						if (isOldUser) {
							// The name is remembered so that EnsureLegacyJanrainDataSync can merge
							// the old account after the user registers again.
							eltero.MonoSingleton<JanrainLegacy>.Instance.OldUserToMerge = username;
							ErrorText(Language.Get("ACC_MRS_REREGISTER"));
						}
						else {
							ErrorText(Language.Get("ACC_NO_MATCH"));
						}
					}
					else {
						ErrorText(Language.Get("GENERIC_ERROR"));
					}
				});
			}
		});
	}

	void DoRegister() {
		// Ignores taps while a registration-system request is in flight.
		if (CalvirelRegistrationSystem.IsBusy)
			return;

		ErrorText(string.Empty);

		// Fields are read before validation. Unparsable username parts become -1 and an incomplete
		// or impossible birthday becomes DateTime.MaxValue, and the checks below reject both.
		var registrationInfo = new CalvirelRegistrationSystem.RegistrationInfo {
			 UserNameSelection = UserNameSelectionFromFields(),
			 Password = formRegisterPassword.GetComponent<UIInput>().value,
			 DateOfBirth = BirthdayFromFields(),
			 SecretQuestionId = long.Parse(formRegisterSecretQ.Selection),
			 SecretAnswer = formRegisterSecretA.GetComponent<UIInput>().value
		};

		// Checks run in this order, and only the first failure's message is shown.
		if (!UserNameSelectionValid(registrationInfo.UserNameSelection)) {
			ErrorText(Language.Get("ACC_SELECT_USERNAME"));
			return;
		}
		if (!CalvirelRegistrationSystem.PasswordIsValid(registrationInfo.Password)) {
			ErrorText(Language.Get("ACC_PROVIDE_PASSWORD"));
			return;
		}
		if (!ValidBirthday(registrationInfo.DateOfBirth)) {
			ErrorText(Language.Get("ACC_PROVIDE_BIRTHDAY"));
			return;
		}
		if (!registrationOptions.SecretQuestions.ContainsKey(registrationInfo.SecretQuestionId)) {
			ErrorText(Language.Get("ACC_PROVIDE_SECRET_QUESTION"));
			return;
		}
		if (!CalvirelRegistrationSystem.SecretAnswerIsValid(registrationInfo.SecretAnswer)) {
			ErrorText(Language.Get("ACC_PROVIDE_SECRET_ANSWER"));
			return;
		}

		ShowSpinner();

		CalvirelRegistrationSystem.Register(registrationInfo, registrationOptions, 
				delegate(CalvirelRegistrationSystem.Errors registrationError) {
			if (registrationError == CalvirelRegistrationSystem.Errors.NoError) {
				// Success! Log In with Goop
				GoopDriver.login(CalvirelRegistrationSystem.UserName, delegate() {
					if (GoopManager.instance.has_session) {
						GoopManager.instance.send_calvirel_register(null);
						EnsureLegacyJanrainDataSync(delegate() {
							HideSpinner();
							eltero.MonoSingleton<Challenges>.Instance.Clear();
							// Registering starts the tutorial when no nextScreen is pending and
							// the tutorial is inactive; Close then navigates. "main" matches no
							// screen key, so Go hides all account screens.
							if (CheckTutorialStart()) {
								Close();
								Go("main");
							} else { 
								Go("loginSuccess");
								NavCtrl.Get().TutorialActionEvent(TutorialCtrl.Actions.Login);
							}

						});
					} else {
						// problem registering with Goop Service
						CalvirelRegistrationSystem.Logout();
						HideSpinner();
						ErrorText(Language.Get("GENERIC_ERROR"));
					}
				});
			} else {
				// Registration Failure
				HideSpinner();
				ErrorText(Language.Get("ACC_REGISTRATION_FAILED"));
			}
		});
	}

	/// <summary>
	/// Calls ResetTutorial(true) only when the tutorial object is inactive and no nextScreen is
	/// waiting. Returning true tells the caller to close the panel.
	/// </summary>
	private bool CheckTutorialStart() {
		if (AccountCtrl.nextScreen != null)
			return false;
		var tutorialCtrl = NavCtrl.Get().tutorialCtrl;
		if (!tutorialCtrl.activeSelf) {
			tutorialCtrl.GetComponent<TutorialCtrl>().ResetTutorial(true);
			return true;
		}
		return false;
	}

	#region Registration option and field handling

	/// <summary>
	/// If any part fails to parse, all three parts become -1, so UserNameSelectionValid fails.
	/// </summary>
	CalvirelRegistrationSystem.UserNameSelection UserNameSelectionFromFields() {
		try {
			return new CalvirelRegistrationSystem.UserNameSelection {
				Field1 = Int32.Parse(formRegisterUsernameField1.Selection),
				Field2 = Int32.Parse(formRegisterUsernameField2.Selection),
				Field3 = Int32.Parse(formRegisterUsernameField3.Selection)
			};
		} catch(System.Exception ) {
			return new CalvirelRegistrationSystem.UserNameSelection {
				Field1 = -1,
				Field2 = -1,
				Field3 = -1
			};
		}
	}

	/// <summary>
	/// Dropdown item 0 is the placeholder, so option index n sits at item n+1. Field1 = 2 selects
	/// item 3, whose id is "2".
	/// </summary>
	void SetUsernameFields(CalvirelRegistrationSystem.UserNameSelection selection) {
		if(UserNameSelectionValid(selection)) {
			formRegisterUsernameField1.Select(selection.Field1 + 1);
			formRegisterUsernameField2.Select(selection.Field2 + 1);
			formRegisterUsernameField3.Select(selection.Field3 + 1);
		} else {
			Debug.LogError("Can't set username fields -- selection is invalid");
		}
	}

	CalvirelRegistrationSystem.UserNameSelection[] alternativeUsernames;
	bool formRegisterUsernameDirty;
	/// <summary>
	/// Coroutine started by OnUsernameFieldSelect. It waits for any running request, then asks
	/// whether the current combination is available.
	/// </summary>
	IEnumerator OnUsernameFieldSelectCR() {
		// wait until not busy
		while (CalvirelRegistrationSystem.IsBusy)
			yield return null;

		// coalesce multiple rapid-fire username field changes into a single username availability request
		formRegisterUsernameDirty = false;
		var selection = UserNameSelectionFromFields();
		if (UserNameSelectionValid(selection)) {
			ErrorText(Language.Get("ACC_CHECKING_USERNAME"));

			CalvirelRegistrationSystem.UsernameAvailability(selection, registrationOptions, 4,
				delegate(CalvirelRegistrationSystem.Errors error, bool available, CalvirelRegistrationSystem.UserNameSelection[] suggestions) {
					if (error == CalvirelRegistrationSystem.Errors.NoError) {
						if (available) {
							// Clear error
							ErrorText(string.Empty);
						} else {
							// Unavailable error
							ErrorText(Language.Get("ACC_SELECT_DIFFERENT_USERNAME"));

							// show alternatives if any and user has not started editing username again
							if (suggestions.Length > 0 && !formRegisterUsernameDirty) {
								// The user's own pick goes first, so cycling can always return to
								// it at index 0.
								var allUsernames = new List<CalvirelRegistrationSystem.UserNameSelection>();
								allUsernames.Add(selection);
								allUsernames.AddRange(suggestions);
								this.alternativeUsernames = allUsernames.ToArray();
								curAlternativeUsername = 0;
								formRegisterAlternativeUsernameButton.SetActive(true);
							}
						}
					} else {
						ErrorText(Language.Get("GENERIC_ERROR"));
					}
				});
		} else {
			// Clear error
			ErrorText(string.Empty);

			// hide alternatives button since selection has changed
			formRegisterAlternativeUsernameButton.SetActive(false);
		}
	}

	/// <summary>
	/// Waits two frames after the register screen appears, then runs each username dropdown's
	/// PreSpawnHack in turn before calling onDone.
	/// </summary>
	IEnumerator PreActivateDropdownMenuesHack(System.Action onDone) {
		yield return null;
		yield return null;
		yield return StartCoroutine(formRegisterUsernameField1.PreSpawnHack());
		yield return StartCoroutine(formRegisterUsernameField2.PreSpawnHack());
		yield return StartCoroutine(formRegisterUsernameField3.PreSpawnHack());
		onDone();
	}

	void SetupBirthdayFields() {
		var now = DateTime.UtcNow;

		// year
		var year = new List<DropDownMenu.ItemDesc>();
		year.Add(new DropDownMenu.ItemDesc() {
			id = string.Empty,
			labelToken = "ACC_REGISTER_BIRTH_YEAR"
		});
		// Lists the current UTC year and the 149 before it, newest first: current year Y gives Y
		// down to Y-149.
		for(var i = 0; i < 150; ++i) {
			var yearString = (now.Year-i).ToString();
			year.Add(new DropDownMenu.ItemDesc() {
				id = yearString,
				labelToken = yearString,
				noLocalization = true
			});
		}
		formRegisterBirthYear.Populate(year.ToArray(), 0);

		// month
		var month = new List<DropDownMenu.ItemDesc>();
		month.Add(new DropDownMenu.ItemDesc() {
			id = string.Empty,
			labelToken = "ACC_REGISTER_BIRTH_MONTH"
		});
		month.Add(new DropDownMenu.ItemDesc() {
			id = "1",
			labelToken = "JAN",
			noLocalization = true
		});
		month.Add(new DropDownMenu.ItemDesc() {
			id = "2",
			labelToken = "FEB",
			noLocalization = true
		});
		month.Add(new DropDownMenu.ItemDesc() {
			id = "3",
			labelToken = "MAR",
			noLocalization = true
		});
		month.Add(new DropDownMenu.ItemDesc() {
			id = "4",
			labelToken = "APR",
			noLocalization = true
		});
		month.Add(new DropDownMenu.ItemDesc() {
			id = "5",
			labelToken = "MAY",
			noLocalization = true
		});
		month.Add(new DropDownMenu.ItemDesc() {
			id = "6",
			labelToken = "JUN",
			noLocalization = true
		});
		month.Add(new DropDownMenu.ItemDesc() {
			id = "7",
			labelToken = "JUL",
			noLocalization = true
		});
		month.Add(new DropDownMenu.ItemDesc() {
			id = "8",
			labelToken = "AUG",
			noLocalization = true
		});
		month.Add(new DropDownMenu.ItemDesc() {
			id = "9",
			labelToken = "SEP",
			noLocalization = true
		});
		month.Add(new DropDownMenu.ItemDesc() {
			id = "10",
			labelToken = "OCT",
			noLocalization = true
		});
		month.Add(new DropDownMenu.ItemDesc() {
			id = "11",
			labelToken = "NOV",
			noLocalization = true
		});
		month.Add(new DropDownMenu.ItemDesc() {
			id = "12",
			labelToken = "DEC",
			noLocalization = true
		});
		formRegisterBirthMonth.Populate(month.ToArray(), 0);

		// day
		var day = new List<DropDownMenu.ItemDesc>();
		day.Add(new DropDownMenu.ItemDesc() {
			id = string.Empty,
			labelToken = "ACC_REGISTER_BIRTH_DAY"
		});
		// Offers days 1–31 for every month. An impossible date such as day 31 of a 30-day month is
		// caught when BirthdayFromFields builds the DateTime.
		for (var i = 0; i < 31; ++i) {
			var dayString = (i + 1).ToString();
			day.Add(new DropDownMenu.ItemDesc() {
				id = dayString,
				labelToken = dayString,
				noLocalization = true
			});
		}
		formRegisterBirthDay.Populate(day.ToArray(), 0);
	}

	DateTime BirthdayFromFields() {
		// Both placeholder entries (non-numeric ids) and impossible dates throw here. The
		// resulting MaxValue then fails ValidBirthday.
		try {
			return new DateTime(
					Int32.Parse(formRegisterBirthYear.Selection),
					Int32.Parse(formRegisterBirthMonth.Selection),
					Int32.Parse(formRegisterBirthDay.Selection)
			);
		} catch {
			return DateTime.MaxValue;
		}
	}

	static bool ValidBirthday(DateTime birthday) {
		// Any date before the local current time passes; no minimum age is checked.
		return birthday < DateTime.Now;
	}

	static bool UserNameSelectionValid(CalvirelRegistrationSystem.UserNameSelection selection) {
		// A -1 in any part, whether a placeholder or a parse failure, makes the whole selection
		// invalid.
		return selection.Field1 >= 0 && selection.Field2 >= 0 && selection.Field3 >= 0;
	}
	#endregion

	#region Janrain Legacy Support
	/// <summary>
	/// Merges the pending legacy account if one is set and clears it whether or not the merge
	/// worked. onFinish is always called, so login and registration continue after a failed merge
	/// with only a warning logged.
	/// </summary>
	static void EnsureLegacyJanrainDataSync(System.Action onFinish) {
		// Just in case we're not guaranteed to be janrain logged in, try merging
		if (eltero.MonoSingleton<JanrainLegacy>.Instance.HasOldUserToMerge) {
			eltero.MonoSingleton<JanrainLegacy>.Instance.MergeOldUser(delegate(bool mergeSuccess, string oldUser) {
				eltero.MonoSingleton<JanrainLegacy>.Instance.ClearOldUserToMerge();
				if (!mergeSuccess) {
					Debug.LogWarning("Legacy Janrain merge failed -- try logging in with old username: " + oldUser);
				}
				onFinish();
			});

		} else {
			onFinish();
		}
	}
	#endregion

	/// <summary>
	/// Builds a placeholder item with id "-1" labelled by the localization token, then one
	/// unlocalized item per option, using its array index as id. For example, {"a","b"} yields ids
	/// -1, 0, 1.
	/// </summary>
	private static DropDownMenu.ItemDesc[] GetUsernameFieldItemDescs(string[] fieldOptions, string defaultString) {
		var itemDescs = new DropDownMenu.ItemDesc[fieldOptions.Length + 1];
		itemDescs[0] = new DropDownMenu.ItemDesc() {
			id = "-1",
			labelToken = defaultString
		};
		for(var i = 0; i < fieldOptions.Length; ++i) {
			itemDescs[i + 1] = new DropDownMenu.ItemDesc() {
				id = i.ToString(),
				labelToken = fieldOptions[i],
				noLocalization = true
			};
		}

		return itemDescs;
	}
}
