/*
 * Each time the screen is enabled, it fills the grid's existing child slots with the available
 * languages in order, then asks the grid to reposition.
 */
using UnityEngine;
using eltero;

public class SettingsLanguageScreen : MonoBehaviour
{
	public UIGrid LanguageGrid;
	public GameObject LanguageTogglePrefab;

	void OnEnable()
	{
		LanguageCode[] languages = Language.Languages;
		Transform grid = LanguageGrid.transform;

		for (int i = 0; i < grid.childCount; ++i)
		{
			Transform child = grid.GetChild(i);
			SettingsLanguage settings = child.gameObject.GetComponent<SettingsLanguage>();

			if (i < languages.Length)
			{
				settings.lang = languages[i]; 
			}
			else
			{
				// Slots beyond the language count get the default code.
				settings.lang = default(LanguageCode);
			}
		}

		LanguageGrid.repositionNow = true;
	}
}
