/*
 * Drives a legal-information panel. Each time it is enabled it resets to a choice between a
 * privacy button and an EULA button. Picking one hides both buttons and shows the matching text
 * asset in legalText. The privacy text follows the current language, except that Greek shows a
 * button for the full online statement instead. openPrivacyLink stores a language-specific address
 * in ParentalGateCtrl.endpoint and then asks NavCtrl for the parental overlay, so the address
 * opens only after the gate is passed. The collider overlay is shown while the panel is enabled
 * and hidden when it is disabled.
 */
using UnityEngine;
using eltero;


public class LegalInfoCtrl : MonoBehaviour  
{
    public TextAsset privacy_en;
    public TextAsset privacy_de;
    public TextAsset privacy_fr;
    public TextAsset privacy_es;
    public TextAsset privacy_pt;

    public TextAsset eula_ios;
    public TextAsset eula_google;

    public GameObject fullPrivacyButton;
    public GameObject colliderOverlay;

    public LegaleseText legalText;

    public UIButton privacyButton;
    public UIButton eulaButton;

	public UIScrollView scrollView;


    //===== Member Functions =====   
    public void openPrivacyLink()
    {
        // The endpoint must be set before the overlay opens, because the gate reads it only when
        // its code is completed, and it opens values beginning with http as addresses.
        ParentalGateCtrl.endpoint = PrivacyUrl();
        NavCtrl.Get().overlay("parental");
    }

    public void Close()
    {
        gameObject.SetActive(false);
    }

    public void ShowPrivacy()
    {
        privacyButton.gameObject.SetActive(false);
        eulaButton.gameObject.SetActive(false);

        string privacyText = null;
        switch (Language.CurrentLanguage())
        {
            case LanguageCode.POR: privacyText = privacy_pt.text; break;
            case LanguageCode.GER: privacyText = privacy_de.text; break;
            // Greek leaves privacyText null, so the label stays hidden; only the full-statement
            // button appears, and the scroll view position is reset.
            case LanguageCode.GRE: fullPrivacyButton.SetActive(true); scrollView.ResetPosition();  break;
            case LanguageCode.FRA: privacyText = privacy_fr.text; break;
            case LanguageCode.SPA: privacyText = privacy_es.text; break;
            default: privacyText = privacy_en.text; break;
        }

        if (privacyText != null)
        {
            legalText.gameObject.SetActive(true);
            legalText.text = privacyText;
        }
    }

    public void ShowEula()
    {
        privacyButton.gameObject.SetActive(false);
        eulaButton.gameObject.SetActive(false);
        legalText.gameObject.SetActive(true);
        // Uses the same label as the privacy text, filled from the eula_google asset.
        legalText.text = eula_google.text;
    }

    //===== MonoBehavior Functions =====
    void OnEnable()
    {
        colliderOverlay.SetActive(true);
        legalText.gameObject.SetActive(false);
        fullPrivacyButton.SetActive(false);
        privacyButton.gameObject.SetActive(true);
        eulaButton.gameObject.SetActive(true);
		eulaButton.enabled = true;
        // Resetting here starts every opening of the panel at the top of the scroll view.
        scrollView.ResetPosition();
    }

    void OnDisable()
    {
        colliderOverlay.SetActive(false);
    }

    /// <summary>
    /// Button names arrive by message. Closing disables the panel, which hides the collider overlay
    /// through OnDisable. The privacy-statement button goes through the parental gate.
    /// </summary>
    void ButtonClick(string buttonName)
    {
        switch(buttonName)
        {
            case "SettingsCloseButton":
                gameObject.SetActive(false);
            break;

            case "SettingsPrivacyStatementButton":
                openPrivacyLink();
            break;
        }
    }   

    /// <summary>
    /// The same five languages that have bundled privacy text each get a regional address; every
    /// other language gets the general statement address.
    /// </summary>
    string PrivacyUrl()
    {
        switch (Language.CurrentLanguage())
        {
            case LanguageCode.POR: return "http://corporate.example/EEA/privacy/index.aspx?lang=Portugal";
            case LanguageCode.GER: return "http://corporate.example/EEA/privacy/index.aspx?lang=Germany";
            case LanguageCode.GRE: return "http://corporate.example/EEA/privacy/index.aspx?lang=greek";
            case LanguageCode.FRA: return "http://corporate.example/EEA/privacy/index.aspx?lang=France";
            case LanguageCode.SPA: return "http://corporate.example/EEA/privacy/index.aspx?lang=Spain";
            default: return "http://corporate.example/privacy-statement.aspx";
        }


    }
}
