using UnityEngine;
using System.Collections.Generic;

public class TutorialCtrl : MonoBehaviour
{
  /// <summary>
  /// Static, so the step is shared by all instances and survives disabling and re-enabling.
  /// </summary>
  static public TutorialCtrl.Steps currentStep = Steps.Unset;

  public GameObject                      challengesButton;

  // Steps:
  public StepData                        stepGotoLogin     = new StepData();
  public StepData                        stepLogin         = new StepData();
  public StepData                        stepGotoPlay      = new StepData();
  public StepData                        stepGotoEnvironment = new StepData();
  public StepData                        stepGotoTracks    = new StepData();
  public StepData                        stepGotoRaceTrack = new StepData();
  public StepData                        stepGotoScan      = new StepData();
  public StepData                        stepGotoSMSCode   = new StepData();
  public StepData                        stepSMSCode       = new StepData();

  #region data management

  // Controller data for each step.
  [System.Serializable]
  public class StepData
  {
    public GameObject[]                  disabledButtons;      // These buttons are darkened and not clickable.
    public GameObject[]                  emphasizedButtons;    // These buttons are permitted to be pressed and are tweened.
    public GameObject[]                  instructions;         // These are instruction objects to be enabled.
    public GameObject[]                  instructionsPart2;    // These are instruction objects to be enabled when user advances to part 2.
  };
  private Dictionary<TutorialCtrl.Steps, StepData>  stepDatas  = new Dictionary<TutorialCtrl.Steps, StepData>();

  // A list of game objects that we have disabled to reverse when resetting.
  private List<GameObject>               disabledList           = new List<GameObject>();

  // A list of tweened objects we need to reverse when finished.
  private List<TweenScale>               tweenedList           = new List<TweenScale>();

  // A list of instruction objects to enable to help walk the user through the tutorial.
  private List<GameObject>               instructionList       = new List<GameObject>();

  #endregion


  #region events

  public enum Actions
  {
    Login, AccountClose, EnvironmentClick, TrackClick, TrackPlayClick, SMSCodeFailed, CarRewarded, KeycodeClick
  };

  // The tutorial steps, in order.
  public enum Steps
  {
    Unset, Start, GotoLogin, Login, GotoPlay, GotoEnvironment, GotoTracks, GotoRaceTrack, GotoScan, GotoSMSCode, SMSCode, Done
  };

  // Called by user actions.
  public void ActionEvent( Actions action )
  {
    // Only the step/action pairs listed below have any effect; all other combinations are ignored.
    switch ( currentStep )
    {
      case Steps.Login:
        if ( action == Actions.Login )
        {
          ResetExisting();
        }
        else if ( action == Actions.AccountClose )
          SetStep( Steps.GotoPlay );
        break;

      case Steps.GotoTracks:
        if ( action == Actions.EnvironmentClick )
        {
          ResetInstructions();
          // Moving from the environment screen swaps in the second set of instructions for this
          // step.
          SetInstructions( stepDatas[Steps.GotoTracks].instructionsPart2 );
        }
        break;

      case Steps.GotoRaceTrack:
        if ( action == Actions.TrackClick )
        {
          ResetInstructions();
          // These two transitions assign currentStep directly instead of calling SetStep. GotoScan
          // is therefore not saved to UserData, and the buttons and instructions of the previous
          // step stay as they are until the next SetStep.
          currentStep = Steps.GotoScan;
        }

        if ( action == Actions.TrackPlayClick )
          currentStep = Steps.GotoScan;
        break;

      case Steps.SMSCode:
        if ( action == Actions.CarRewarded )
        {
          EndTutorial();
        }
        else if ( action == Actions.SMSCodeFailed )
          ResetInstructions();
        break;

      case Steps.GotoSMSCode:
        if ( action == Actions.KeycodeClick )
          SetStep( Steps.SMSCode );
        break;
    }
  }

  // Called by navigation (new screen is shown).
  public void NavEvent( string screenName, string overlayName )
  {
    switch ( currentStep )
    {
      case Steps.GotoLogin:
        if ( overlayName == "account" )
          SetStep( Steps.Login );
        break;

      case Steps.GotoPlay:
        if ( screenName == "garage" )
          SetStep( Steps.GotoEnvironment );
        break;

      case Steps.GotoEnvironment:
        if ( screenName == "environment" )
          SetStep( Steps.GotoTracks );
        break;

      case Steps.GotoTracks:
        if ( screenName == "tracks" )
          SetStep( Steps.GotoRaceTrack );
        break;

      case Steps.GotoScan:
        if ( screenName == "collect" )
          SetStep( Steps.GotoSMSCode );
        break;
      }
  }

  #endregion

  #region public interface

  // This triggers a manual reset of the existing step.
  public void RefreshStep()
  {
    SetStep( currentStep );
  }

  // This skips the tutorial.
  public void SkipTutorial()
  {
    // SetStep(Done) saves Done and resets, since Done has no StepData. Deactivating then runs
    // OnDisable, which resets again.
    SetStep( Steps.Done );
    ResetExisting();
    gameObject.SetActive( false );
  }

  // This ends the tutorial.
  public void EndTutorial()
  {
    SkipTutorial();
  }

  // AccountDlg controls call these for tutorial actions.
  public void AccountRegisterNav()
  {
    if ( currentStep == Steps.Login )
    {
      ResetInstructions();
    }
  }
  public void AccountLoginNav()
  {
    if ( currentStep == Steps.Login )
      SetInstructions( stepLogin.instructions );
  }

  // These controllers call these functions for tutorial actions.
  public void TracksButtons( GameObject button )
  {
    // The button is stored even when another step is active, so a later SetStep(GotoRaceTrack)
    // emphasizes it.
    stepDatas[Steps.GotoRaceTrack].emphasizedButtons  = new GameObject[] { button };
    if ( currentStep == Steps.GotoRaceTrack )
    {
      ResetDisabledItem( button );
      SetEmphasized( new GameObject[] { button } );
    }
  }
  public void TracksPlayClick()
  {
    ActionEvent( Actions.TrackPlayClick );
  }

  // Call this to reset the tutorial.
  public void ResetTutorial( bool start = true )
  {
    if ( start )
    {
      SetStep( GetStartStep() );
      gameObject.SetActive( true );
    }
    else
    {
      // Saving Unset makes a later OnEnable, with the static step also Unset, start again from
      // GetStartStep.
      eltero.UserData.SetString( "TutorialStep", Steps.Unset.ToString() );
      eltero.UserData.Flush();
      gameObject.SetActive( false );
    }
  }

  #endregion

  #region events

  // Called once and only once.
  private void Awake()
  {
    // Create the dictionary.
    stepDatas[Steps.GotoLogin]      = stepGotoLogin;
    stepDatas[Steps.Login]          = stepLogin;
    stepDatas[Steps.GotoPlay]       = stepGotoPlay;
    stepDatas[Steps.GotoEnvironment] = stepGotoEnvironment;
    stepDatas[Steps.GotoTracks]     = stepGotoTracks;
    stepDatas[Steps.GotoRaceTrack]  = stepGotoRaceTrack;
    stepDatas[Steps.GotoScan]       = stepGotoScan;
    stepDatas[Steps.GotoSMSCode]    = stepGotoSMSCode;
    stepDatas[Steps.SMSCode]        = stepSMSCode;
  }

  // Call this when first activated, checks to see if this particular tutorial
  // has been completed before proceeding.
  void OnEnable()
  {
    // The saved step is read only while the static step is still Unset. Any saved value other than
    // Done restarts at GetStartStep, including a missing or unparseable one whose exception is
    // swallowed. For example, a saved "GotoTracks" restarts at GotoLogin or GotoPlay.
    if ( currentStep != Steps.Unset )
      return;

    Steps step = Steps.GotoLogin;
    try
    {
      step  = (Steps)System.Enum.Parse( typeof(Steps), eltero.UserData.GetString( "TutorialStep" ), true );
    }
    catch (System.Exception)
    { }
    if ( step == Steps.Done )
      gameObject.SetActive( false );
    else
      step  = GetStartStep();
    SetStep( step );
  }
  void Update()
  {
    // Also catches Done being reached without SetStep.
    if ( currentStep == Steps.Done )
      gameObject.SetActive( false );
  }

  // Called when this object is deactivated.
  void OnDisable()
  {
    ResetExisting();
  }

  #endregion

  #region internal logic

    // Reset a single item.
  private void ResetDisabledItem( GameObject gObj )
  {
    if ( gObj == null )
      return;

    UIButton        uiButton = gObj.GetComponent<UIButton>();
    OBROZOButtonBehavior hwButton = gObj.GetComponent<OBROZOButtonBehavior>();

    // Set button colors back to normal.
    if ( uiButton != null )
    {
      uiButton.isEnabled  = true;
      uiButton.SetState( UIButtonColor.State.Normal, true );

      // Set challenge banner color back to normal.
      if ( uiButton.gameObject == challengesButton )
      {
          SetChallengesBannerLabelsColor( uiButton, Color.white );
      }
    }
    if ( hwButton != null )
      OBROZOTween.ResetButton( gObj );
  }

  // Clean up disabled objects.
  private void ResetDisabled()
  {
    foreach( GameObject obj in disabledList )
      ResetDisabledItem( obj );
    disabledList.Clear();


    if (challengesButton)
    {
        // Set challenge banner color back to normal.
        SetChallengesBannerLabelsColor(challengesButton.GetComponent< UIButton >() , Color.white);
    }

    // Reset the permitted list.
    OBROZOButtonBehavior.ClearPermittedButtons();
  }

  // Clean up tweened objects.
  private void ResetTweened()
  {
    foreach( TweenScale tween in tweenedList )
    {
      if ( tween != null )
      {
        // The start scale is restored before the tween is removed, otherwise the button would keep
        // whatever pulse scale it had reached.
        tween.transform.localScale = tween.from;
        Destroy( tween );
      }
    }
    tweenedList.Clear();
  }

  // Clean up instructions.
  private void ResetInstructions()
  {
    foreach( GameObject instr in instructionList )
    {
      if ( instr != null )
        instr.SetActive( false );
    }
  }

  // Cleans up after a step.
  private void ResetExisting()
  {
    ResetDisabled();
    ResetTweened();
    ResetInstructions();
  }

  // Setup changes for the new step.
  private void SetStep( TutorialCtrl.Steps step )
  {
    currentStep     = step;
    eltero.UserData.SetString( "TutorialStep", step.ToString() );
    eltero.UserData.Flush();
    // The step is saved before its data is looked up. Steps with no StepData (Unset, Start, Done)
    // just clear every change.
    if ( !stepDatas.ContainsKey( step ) )
    {
      ResetExisting();
      return;
    }

    // Order matters. SetDisabled clears the permitted list and SetEmphasized rebuilds it.
    // Emphasized buttons are re-enabled item by item, so a button listed both as disabled and as
    // emphasized ends up enabled and pressable.
    SetDisabled( stepDatas[step] );
    SetEmphasized( stepDatas[step].emphasizedButtons );
    SetInstructions( stepDatas[step].instructions );
  }

  // Gathers a list of disabled buttons.
  private void SetDisabled( StepData step )
  {
    ResetDisabled();

    // Anything to disable?
    if ( step.disabledButtons == null )
      return;

    // Look for UI buttons that need disabling.
    foreach( GameObject gObj in step.disabledButtons )
    {
      if ( gObj == null )
        continue;

      // Passing true includes inactive children, so buttons that appear later in this step are
      // already disabled.
      foreach( UIButton button in gObj.GetComponentsInChildren<UIButton>(true) )
      {
        button.isEnabled = false;
        button.SetState( UIButtonColor.State.Disabled, true );
        disabledList.Add( button.gameObject );     // This allows the reset to reset this item back.

          // dim challenge banner
          if ( button.gameObject == challengesButton )
          {
              SetChallengesBannerLabelsColor( button, Color.gray );
          }
      }
      foreach( OBROZOButtonBehavior button in gObj.GetComponentsInChildren<OBROZOButtonBehavior>(true) )
      {
        OBROZOTween.DarkenButton( button.gameObject );
        disabledList.Add( button.gameObject );
      }
    }
  }

  // color all labels in challenges banner with given color
    private void SetChallengesBannerLabelsColor( UIButton ui_button, Color color )
    {
        UILabel[] child_labels = ui_button.transform.GetComponentsInChildren<UILabel >();
        foreach ( UILabel label in child_labels )
        {
            label.color = color;
        }
    }


  // Takes a list of buttons to emphasize and makes sure they can be pressed.
  private void SetEmphasized( GameObject[] emphasizedButtons )
  {
    List<string> buttonNames = new List<string>();
    buttonNames.Add( "FAKE_OBROZO_BUTTON" );     // This makes sure this list has at least one member (so it will be enabled, allowed to accept button presses).
    ResetTweened();
    if ( emphasizedButtons == null )
      return;

    // Walk each of the permitted buttons.
    foreach ( GameObject gObj in emphasizedButtons )
    {
      if ( gObj == null )
        continue;

      // Make sure this is enabled.
      ResetDisabledItem( gObj );

      // Update button list.
      OBROZOButtonBehavior button = gObj.GetComponent<OBROZOButtonBehavior>();

      // Do the tweening.
      TweenScale tween                        = gObj.AddComponent<TweenScale>();                // Start tweening this item.
      tween.SetStartToCurrentValue();
      // Pulses between the current scale and 5% larger every 0.4 s, e.g. 1.0 to 1.05.
      tween.to                                = tween.from * 1.05f;
      tween.style                             = UITweener.Style.PingPong;
      tween.duration                          = 0.4f;
      tween.PlayForward();
      tweenedList.Add( tween );                                                               // This allows this tween to be reset.
      if ( button != null )
        buttonNames.Add( button.buttonName );
    }

    // Setup the permitted buttons list.
    OBROZOButtonBehavior.SetPermittedButtons( buttonNames.ToArray() );
  }

  // Take a list of instruction objects to enable to help guide users.
  private void SetInstructions( GameObject[] instructions )
  {
    ResetInstructions();

    // Anything to set?
    if ( instructions == null )
      return;

    foreach( GameObject instr in instructions )
    {
      instr.SetActive( true );

      // Add to the reset list.
      instructionList.Add( instr );
    }
  }

  // Gets the step we should start at.
  private static TutorialCtrl.Steps GetStartStep()
  {
    // The login step is used only when login is allowed and no user name is stored.
    return ( AccountCtrl.AllowLogin == true && CalvirelRegistrationSystem.UserName == string.Empty )?
           Steps.GotoLogin : Steps.GotoPlay;
  }
  #endregion
}
