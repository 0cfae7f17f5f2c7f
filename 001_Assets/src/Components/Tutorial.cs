/*
 * Keeps the tutorial's current step and running flag in static state. Each accessor calls
 * CheckInit, which clears the running flag. Finish records completion in Progress, sets the step
 * to Done and clears the permitted buttons and tutorial text.
 */
using System;
using UnityEngine;

public class Tutorial
{ 
	public enum Steps
	{
		Start,
		GoToGarage,
		SelectCarAndRace,
		SelectEnvironment,
		SelectTrack,
		GoToMenu,
		GoToCollect,
		GoToKeyCode,
		EnterKeyCode,
		Done
	}

    private static bool running = false;
	private static Steps currentStep = Steps.GoToGarage;

	private static void CheckInit()
	{
		running = false;
	}
	
	public static void Reset()
	{
		SetStep(Steps.GoToGarage);
		CheckInit();
	}

	public static bool Active()
	{
		CheckInit();	
		return running;
	}

	public static Steps Step()
	{
		CheckInit();
		return currentStep;
	}

	public static void SetStep(Steps step)
	{
		CheckInit();
		currentStep = step;
	}

	public static void Finish()
	{
		// Completion is recorded before the step changes and the overlays are cleared.
		Progress.set_tutorial_done();
		SetStep(Steps.Done);

		OBROZOButtonBehavior.ClearPermittedButtons();
		NavCtrl.Get().HideTutorialText();
		running = false;
	}
}
