// Stands in for the EasyCodeScanner plug-in (the phone camera's QR scanner): the host answers a launched scan.
using System;
using UnityEngine;

public class EasyCodeScanner
{
	public static event Action<string> OnScannerMessage;	// the text read
	public static event Action<string> OnScannerEvent;	// "EVENT_CLOSED" when the scanner closes
	public static bool scanning;	// a launched scan waits for the host's answer

	public static void Initialize () { Debug.Log("EasyCodeScanner: initialize"); }

	public static void launchScanner (bool showUI, string text)
	{
		Debug.Log("EasyCodeScanner: launch \"" + text + "\"");
		scanning = true;
	}

	// Host: the camera read text; false if no scan was launched.
	public static bool HostAnswer (string text)
	{
		if (!scanning) return false;
		scanning = false;
		if (OnScannerMessage != null) OnScannerMessage(text);
		if (OnScannerEvent != null) OnScannerEvent("EVENT_CLOSED");
		return true;
	}

	// Host: the user closed the scanner without a read; false if no scan was launched.
	public static bool HostClose ()
	{
		if (!scanning) return false;
		scanning = false;
		if (OnScannerEvent != null) OnScannerEvent("EVENT_CLOSED");
		return true;
	}
}
