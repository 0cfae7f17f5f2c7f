/*
 * Switches an environment pod between a single full button and a solo and versus pair. Choosing a
 * mode stores the environment and race mode in static fields on TracksScreenCtrl, then navigates
 * to the tracks screen.
 */
using UnityEngine;

public class EnvPodCtrl : MonoBehaviour
{
  public TrackResourceManager.Environment  environment;
  public GameObject                       fullButton;
  public GameObject                       soloButton;
  public GameObject                       versusButton;

  void OnEnable()
  {
    ShowButton("full");
  }

  private void ButtonClick( string buttonName )
  {
    switch( buttonName )
    {
      case "EnvPodFullButton":
      case "EnvPodCityFullButton":
        // Every pod is reset before this one switches to its mode buttons. Because the ancestor's
        // broadcast also reaches this pod, reversing the order would undo the switch.
        SendMessageUpwards( "EnvPodsResetAll", SendMessageOptions.DontRequireReceiver );
        ShowButton("modes");
        break;

      case "EnvPodSoloButton":
      case "EnvPodCitySoloButton":
        TracksScreenCtrl.environment = environment;
        TracksScreenCtrl.mode        = track.Config.Mode.competition;
        NavCtrl.Get().go("tracks",false);
        break;

      case "EnvPodVersusButton":
        TracksScreenCtrl.environment = environment;
        TracksScreenCtrl.mode        = track.Config.Mode.ghost;
        NavCtrl.Get().go("tracks",false);
        break;
    }
  }

  private void EnvPodsReset( )
  {
    ShowButton("full");
  }

  private void ShowButton( string buttonName )
  {
    // Any name other than "full" shows the solo and versus pair and hides the full button.
    fullButton.SetActive  ( ( buttonName == "full" ) );
    soloButton.SetActive  ( ( buttonName != "full" ) );
    versusButton.SetActive( ( buttonName != "full" ) );
  }
}
