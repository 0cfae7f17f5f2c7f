/*
 * Reapplies the tutorial's current step once, on the first frame after each enable.
 */
using UnityEngine;

public class TutorialRefresh : MonoBehaviour
{
  public TutorialCtrl  tutorialCtrl;
  private bool         refresh;

  void OnEnable()
  {
    refresh = true;
  }

  void Update()
  {
    if ( refresh )
    {
      tutorialCtrl.RefreshStep();
      refresh = false;
    }
  }
}
