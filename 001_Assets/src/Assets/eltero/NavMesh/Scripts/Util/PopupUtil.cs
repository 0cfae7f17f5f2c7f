/*
 * Gates network actions on device reachability, warning the user with a popup when offline.
 */
using UnityEngine;

public class PopupUtil
{
 	public PopupUtil()
	{}
	
	
	#region network_check
	public static bool network_check()
	{
		// Only NotReachable fails; a carrier or local-area connection both pass.
		if(Application.internetReachability == NetworkReachability.NotReachable)
		{
			eltero.PopupMgr.ShowPopup("Oops!", "We cannot reach the internet.\nplease connect and try again...", eltero.PopupMgr.Style.OK);
			return false;
		}
		return true;
	}
	#endregion
}
