/*
 * Fills one prefab stat line with a label, either a localization key or a plain name, and a value
 * shown as a duration or as a formatted integer.
 */
using UnityEngine;
using eltero;

public class StatLineCtrl : MonoBehaviour {
	
	public GameObject statName;
	public GameObject statValue;

	public struct Stat {
		public string name;
		public string localization_token;
		public int value;
		public StatFormat format;
	}

	public enum StatFormat {
		time,
		number
	}

	public void SetStat(Stat stat) {

		// Only an exactly empty token switches to the plain name; a token left unset as null still
		// takes the localized branch.
		if(stat.localization_token != string.Empty) {
			statName.GetComponent<UILocalize>().key = stat.localization_token;

		} else {
			statName.GetComponent<UILabel> ().text = stat.name;
		}
		
		if(stat.format == StatFormat.time) {

			// The value is read as seconds, so 3725 is shown as 01:02:05, and a value of a day or
			// more gains a day prefix.
			System.TimeSpan span = new System.TimeSpan(0,0,stat.value);

			statValue.GetComponent<UILabel> ().text = span.ToString();

		} else {
			statValue.GetComponent<UILabel> ().text = eltero.Language.FormatInteger(stat.value);
		}


	}

}
