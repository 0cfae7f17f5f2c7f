/*
 * Switches a panel among three child screens, showing one at a time. Awake registers the screens
 * by key. Each enable raises the collider overlay and shows the selector screen, and disabling
 * lowers the overlay. The public methods show one screen and send a tag for it.
 */
using UnityEngine;
using System.Collections.Generic;
using eltero;

public class GarageStatsCtrl : MonoBehaviour {
  public GameObject achievementsScreen;
  public GameObject playerStatsScreen;
  public GameObject selectorScreen;

  public GameObject colliderOverlay;

  private Dictionary<string, GameObject> screens = new Dictionary<string, GameObject>();

  public void Close() {
    gameObject.SetActive(false);
  }

  public void GoPlayerStats() {
    Go("stats");
    TealiumManager.Tag ("UX: SWDN Stats My", "Games");
  }

  public void GoAchivements() {
    Go("achievements");
    TealiumManager.Tag ("UX: SWDN Stats Achievement", "Games");
  }

  void Awake() {
    screens.Add ("achievements", achievementsScreen);
    screens.Add ("stats", playerStatsScreen);
    screens.Add ("selector", selectorScreen);
  }
  
  void OnEnable() {
    colliderOverlay.SetActive(true);
    Go ("selector");
  }
  
  void OnDisable() {
    colliderOverlay.SetActive(false);
  }

  /// <summary>
  /// Activates the screen whose key matches and deactivates every other; an unknown name hides all
  /// three.
  /// </summary>
  void Go(string screenName) {
    foreach (KeyValuePair<string, GameObject> screen in screens) {
      screen.Value.SetActive(screen.Key == screenName);
    }
  }
}
