using UnityEngine;
using eltero;

public class SettingsLanguage : MonoBehaviour
{
	public UILabel unselectedLabel;             
	public UILabel selectedLabel;               

	private LanguageCode m_lang;

	public LanguageCode lang
	{
		get
		{
			return m_lang;
		}
		set
		{
			// Assigning the current value does nothing, so labels are rewritten only on a change.
			if (value != m_lang)
			{
				// The default code clears both labels and hides this object.
				if (value == default(LanguageCode))
				{
					unselectedLabel.text = string.Empty;
					selectedLabel.text = string.Empty;
					base.gameObject.SetActive(false);
				}
				else
				{
					// Looks up the language's display name, falling back to the enum name.
					string text = Language.Get(value, "SETTINGS_LANGUAGE_NAME", value.ToString());
					unselectedLabel.text = text;
					selectedLabel.text = text;
					base.gameObject.SetActive(true);
				}

				m_lang = value;
			}
		}
	}

	public void OnToggleLanguage(bool on)
	{
		// Toggles report deselection too; only selection switches the language.
		if (!on)
		{
			return;
		}
		Language.SwitchLanguage(lang);
		TealiumManager.Tag("UX: SWDN Setting Language " + lang, "Games");
		NavCtrl.Get().updateTranslations();
	}
}
