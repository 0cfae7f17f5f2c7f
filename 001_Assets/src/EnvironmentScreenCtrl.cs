/*
 * Prepares the environment screen for the tutorial. While the tutorial is active, some buttons are
 * emphasized, others are darkened, and only the two city buttons may be pressed; otherwise the
 * darkened buttons are restored. It also relays animate and pod reset messages to all its
 * descendants.
 */
using UnityEngine;

public class EnvironmentScreenCtrl : OBROZOController
{
  public GameObject[]  darkenButtons  = new GameObject[4];
  public GameObject[]  emphasizeButtons  = new GameObject[1];
  public GameObject[]  emphasizeStep2Buttons  = new GameObject[1];

  void OnEnable()
  {
    if ( Tutorial.Active() )
    {
      foreach( GameObject emphasizeButton in emphasizeButtons )
        OBROZOTween.EmphasizeButton( emphasizeButton );
      foreach( GameObject darkenButton in darkenButtons )
        OBROZOTween.DarkenButton( darkenButton );

      OBROZOButtonBehavior.SetPermittedButtons( new string[]
      {
        "EnvPodCityFullButton",
        "EnvPodCitySoloButton"
      } );

      NavCtrl.Get().ShowTutorialText();
      NavCtrl.Get().SetTutorialText( "TUT_CHOOSE_ENVIRONMENT" );

    }
    else
    {
      foreach( GameObject darkenButton in darkenButtons )
        OBROZOTween.ResetButton( darkenButton );
    }
  }

  void ButtonClick( string buttonName )
  {
    if ( Tutorial.Active() )
    {
      // Picking the city solo mode advances the tutorial step and sends the "location_picked"
      // tutorial event.
      if ( ( buttonName == "EnvPodCitySoloButton" ) && Tutorial.Active() )
      {
        Tutorial.SetStep( Tutorial.Steps.SelectEnvironment );
        TealiumManager.SendTutorialEvent( "location_picked" );
      }
      else if ( buttonName == "EnvPodCityFullButton" )
      {
        foreach( GameObject emphasizeButton in emphasizeStep2Buttons )
        {
          OBROZOTween.EmphasizeButton( emphasizeButton );
        }

        foreach( GameObject darkenButton in darkenButtons )
        {
          OBROZOTween.DarkenButton( darkenButton );
        }
      }
    }
  }

  private void AnimateIn()
  {
    gameObject.BroadcastMessage( "OBROZOAnimateIn", SendMessageOptions.DontRequireReceiver);
  }

  private void AnimateOut()
  {
    gameObject.BroadcastMessage( "OBROZOAnimateOut", SendMessageOptions.DontRequireReceiver);
  }

  public void EnvPodsResetAll()
  {
    // Reaches every descendant, so each EnvPodCtrl among them shows its full button again.
    gameObject.BroadcastMessage( "EnvPodsReset", SendMessageOptions.DontRequireReceiver);
  }
}
