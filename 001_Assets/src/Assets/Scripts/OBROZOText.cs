/*
 * Drives a TextMesh each frame. It applies sorting values, fills the text from a localization
 * token and swaps to a fallback font when the language calls for it. In play mode it fits text to
 * fitWidth by breaking once near the middle and/or scaling down. The drop shadow is a clone
 * parented under this object, marked isShadow with its token cleared, and fed the main text
 * without tags at a sortingOrder one lower. Fitting is staged: checkFit triggers a single
 * measurement and wrap, and shrinkText scales on the following frame.
 */
using UnityEngine;
using System.Text.RegularExpressions;
using eltero;

public class OBROZOText : MonoBehaviour
{

    public int sortingOrder = 0;
    public int sortingLayerID = 0;
    public string sortingLayerName = "Default";

    public string localizationToken;

    public bool dropShadow = false;
    private GameObject dropShadowText;
    public Vector3 dropShadowOffset = new Vector3( 0.02f, -0.02f, 0f );
    public Color dropShadowColor = new Color( 0f, 0f, 0f, 1f );

    public bool shrink = true;
    public bool fit = false;
    public float fitWidth = 1.0f;
    private bool checkFit = false;
    private bool shrinkText = false;
    public bool wordWrap = false;
    private bool isShadow = false;
    private string lastText = "";
    private string lastWrappedText = "";
    private Vector3 originalScale;
    private Font standardFont;
    private FontStyle standardFontStyle;
    public Font fallbackFont;
    public bool useFallbackFont = true;

    private LanguageCode lastLanguage;

    /// <summary>
    /// Static fallback font; a per-instance fallbackFont wins when set.
    /// </summary>
    private static Font defaultFallbackFont;

    public static void SetDefaultFallbackFont( Font font ) {
        defaultFallbackFont = font;
    }

    /// <summary>
    /// Restoring the Awake scale before re-arming the fit check makes each shrink start from the
    /// original size instead of compounding.
    /// </summary>
    public void RecheckSize(){
        transform.localScale = originalScale;
        checkFit = fit;
    }

    /// <summary>
    /// Caches scale, font and style so language and size changes can restore them.
    /// </summary>
    void Awake() {
        originalScale = gameObject.gameObject.transform.localScale;
        standardFont = gameObject.gameObject.GetComponent<TextMesh>().font;
        standardFontStyle = gameObject.gameObject.GetComponent<TextMesh>().fontStyle;
        checkFit = fit;
    }

    void OnEnable() {
        checkFit = fit;
    }

    void Update() {
        Renderer renderer = GetComponent<Renderer>();
        TextMesh textMesh = gameObject.GetComponent<TextMesh>();

        renderer.sortingOrder = sortingOrder;
        renderer.sortingLayerID = sortingLayerID;
        renderer.sortingLayerName = sortingLayerName;

        if( Application.isPlaying && dropShadow ) {
            Vector3 shadowPos = gameObject.transform.position + dropShadowOffset;

            // Created once. The clone copies every component, this one included, so its button,
            // collider and gui components are removed. Its scale is 1 because it now inherits this
            // object's scale.
            if( dropShadowText == null ) {
                dropShadowText = Instantiate( gameObject, shadowPos, gameObject.transform.rotation ) as GameObject;
                dropShadowText.transform.parent = gameObject.transform;
                dropShadowText.transform.localScale = new Vector3( 1f, 1f, 1f );
                Destroy( dropShadowText.GetComponent<OBROZOButtonBehavior>() );
                Destroy( dropShadowText.GetComponent<BoxCollider2D>() );
                Destroy( dropShadowText.GetComponent<OBROZOGui>() );
            }

            dropShadowText.transform.position = shadowPos;
            OBROZOText shadowText = dropShadowText.GetComponent<OBROZOText>();
            // The clone runs this same Update, so these flags stop it making its own shadow,
            // re-localizing or rechecking its size.
            shadowText.dropShadow = false; // no double-offsets
            shadowText.sortingOrder = sortingOrder - 1;
            shadowText.isShadow = true; // make sure we don't regenerate shadow text
            shadowText.localizationToken = string.Empty; // make sure we don't regenerate shadow text

            TextMesh shadowTextMesh = dropShadowText.GetComponent<TextMesh>();
            shadowTextMesh.color = dropShadowColor;
            shadowTextMesh.fontStyle = textMesh.fontStyle;
            shadowTextMesh.font = textMesh.font;
            dropShadowText.GetComponent<Renderer>().material = shadowTextMesh.font.material;
            // The non-greedy pattern strips each tag, so "<b>Hi</b>" becomes "Hi".
            shadowTextMesh.text = Regex.Replace( textMesh.text, "<.*?>", string.Empty ); // remove formatting
        }

        if( Application.isPlaying ) {
            if( checkFit ) {
                if( OutOfBounds() ) {
                    if( wordWrap ) {
                        textMesh.text = StringBreak( textMesh.text );
                        lastWrappedText = textMesh.text; // make sure text mod after wrap doesn't look like it changed
                    }
                    if( shrink ) {
                        shrinkText = true; // delay shrink calculation until after wordwrap floats up
                    }
                }
                checkFit = false; // only check one time because of likely initial state
            } else if( shrinkText ) { // shrink text needs to wait until wordwrap is done (or have a +1 update factor)
                // Scales uniformly so the width meets fitWidth. Example: width 2.5 with fitWidth 1
                // gives factor 0.4.
                Bounds bounds = OBROZOTween.getBounds( gameObject );
                if( bounds.size.x > fitWidth ) {
                    float factor = fitWidth / bounds.size.x;
                    transform.localScale = transform.localScale * factor;
                }
                shrinkText = false;
            }
        }

        // New localized text replaces the mesh text and resets the scale for a fresh fit; the
        // shadow skips the recheck.
        if( localizationToken != null && localizationToken != string.Empty ) {
            string localizedText = Language.Get( localizationToken );
            if( localizedText != lastText ) {
                textMesh.text = localizedText;
                lastText = localizedText;
                if( !isShadow ) {
                    RecheckSize();
                }
            }
        }

        // Runs when the current language differs from the last one seen. Fallback fonts are forced
        // to BoldAndItalic, otherwise the cached font and style come back. The renderer material
        // follows the chosen font.
        if( Application.isPlaying && useFallbackFont && lastLanguage != Language.CurrentLanguage() ) { // changed, adjust fonts
            if( Language.UsesRiskyCharacters && (defaultFallbackFont != null || fallbackFont != null)) {
                Font font = fallbackFont == null ? defaultFallbackFont : fallbackFont;
                textMesh.font = font;
                renderer.material = font.material; 
                textMesh.fontStyle = FontStyle.BoldAndItalic;
            } else {
                textMesh.font = standardFont;
                renderer.material = standardFont.material; 
                textMesh.fontStyle = standardFontStyle;
            }
            if( !isShadow ) {
                RecheckSize();
            }
            lastLanguage = Language.CurrentLanguage();
        }

        // Text changed from outside re-arms the fit check. This component's own wrap result is
        // stored in lastWrappedText, so it does not trip this.
        if( !isShadow && textMesh.text != lastText && textMesh.text != lastWrappedText ) {
            lastText = textMesh.text;
            lastWrappedText = textMesh.text; // store so we don't trip update unnecessarily with wrap changes
            checkFit = fit; // it changed, check on next pass
        }
    }
    bool OutOfBounds() {
        return OBROZOTween.getBounds( gameObject ).size.x > fitWidth;
    }

    /// <summary>
    /// Searches outward from the middle, checking right before left at each step, and turns the
    /// first whitespace found into a newline. Example: "ab cd ef" has middle 4, and i=1 finds index
    /// 5, giving "ab cd\nef".
    /// </summary>
    string StringBreak( string text ) {
        int middle = text.Length / 2;
        for( int i = 0; ( middle - i > 0 ) && ( middle + i < text.Length ); i++ ) {
            if( char.IsWhiteSpace( text[middle + i] ) ) {
                return text.Substring( 0, middle + i ) + "\n" + text.Substring( middle + i + 1 );
            }
            if( char.IsWhiteSpace( text[middle - i] ) ) {
                return text.Substring( 0, middle - i ) + "\n" + text.Substring( middle - i + 1 );
            }
        }
        return text; // no word boundries
    }
}
