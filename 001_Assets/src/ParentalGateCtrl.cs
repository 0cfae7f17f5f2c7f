/*
 * Runs a number gate. On each enable it picks three random digits and shows them as localized
 * words, then checks the three digits typed on the keypad. Passing clears the pending close
 * destination and acts on the static endpoint, which callers set before opening the overlay.
 * Closing without passing navigates to onClose when one is set.
 */
using UnityEngine;
using System.Collections.Generic;
using eltero;

public class ParentalGateCtrl : MonoBehaviour
{
    /// <summary>
    /// Read in Complete and Close. Known keywords choose an action, and a value that begins with
    /// http is opened as an address.
    /// </summary>
    public static string endpoint = string.Empty;
    public static string onClose;

    //===== Inspector Properties =====
    public UILabel numberList;
    public UILabel numberField;
    public GameObject colliderOverlay;
    public UILocalize enterNumbersText;
    
    private List<string> numbers = new List<string>();
    /// <summary>
    /// The digits 4, 1 and 7 are stored as "417" and shown as the localized words for four, one and
    /// seven.
    /// </summary>
    private string toMatch = string.Empty;

    //===== Member Functions =====
    public void Close()
    {
        if (endpoint == "show_ad")
        {
            ChartBoost.didPassAgeGate(false);
        }

        gameObject.SetActive(false);

        if (onClose != null)
        {
            NavCtrl.Get().go(onClose);
            onClose = null;
        }
    }
    public void KeyPadClick(string numberString)
    {
            int n = System.Convert.ToInt32(numberString);

            string entered = numberField.text + n.ToString();
            numberField.text = entered;

            // The code is checked only when the third digit arrives. A wrong code clears the field
            // for another try with the same digits.
            if (numberField.text.Length == 3)
            {
                if (entered == toMatch)
                {
                    Complete();
                }
                else
                {
                    SetStatusText("PARENTAL_GATE_WRONG_CODE");
                    numberField.text = string.Empty;
                }
            }
    }

    void Awake()
    {
        // Each word's index equals its digit, so numbers[digit] gives the word for that digit.
        numbers.Add(Language.Get("ZERO"));
        numbers.Add(Language.Get("ONE"));
        numbers.Add(Language.Get("TWO"));
        numbers.Add(Language.Get("THREE"));
        numbers.Add(Language.Get("FOUR"));
        numbers.Add(Language.Get("FIVE"));
        numbers.Add(Language.Get("SIX"));
        numbers.Add(Language.Get("SEVEN"));
        numbers.Add(Language.Get("EIGHT"));
        numbers.Add(Language.Get("NINE"));
    }

    void OnEnable()
    {
        SetStatusText("ENTER_NUMBERS");
        colliderOverlay.SetActive(true);

        numberField.text = string.Empty;
        string[] words = new string[3];
        toMatch = string.Empty;
        for (int i = 0; i < words.Length; i++)
        {
            int digit = UnityEngine.Random.Range(0, 10);
            toMatch += digit.ToString();
            words[i] = numbers[digit];
        }
        numberList.text = string.Join(", ", words);
    }

    void Complete()
    {
        // Cleared so that a passed gate does not also navigate to the close destination.
        onClose = null;
        gameObject.SetActive(false);

        if (endpoint == "more_games")
        {
            ChartBoost.showMoreApps();
        }
        else if (endpoint == "show_ad")
        {
            ChartBoost.didPassAgeGate(true);
        }
        else if(endpoint == "login")
        {
            NavCtrl.Get().overlay("account");
        }
        else if(endpoint.IndexOf("http") == 0)
        {
            Application.OpenURL(endpoint);
        }
    }

    void OnDisable()
    {
        if (colliderOverlay != null)
        {
            colliderOverlay.SetActive(false);
        }
    }

    void SetStatusText(string text)
    {
		enterNumbersText.key = text;
		// Turning the label object off and on again makes it localize with the new key.
		enterNumbersText.gameObject.SetActive(false);
		enterNumbersText.gameObject.SetActive(true);
    }
}
