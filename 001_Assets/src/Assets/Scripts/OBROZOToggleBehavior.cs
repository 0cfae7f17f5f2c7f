/*
 * Switches a sprite, and optionally a text colour, when a toggle state arrives whose name matches
 * this component's toggleName. States carrying other names are ignored, so one toggle value can be
 * sent to many objects and only the matching ones react.
 */
using UnityEngine;

public class OBROZOToggleBehavior : MonoBehaviour
{
    public struct toggle
    {
        public string toggleName;
        public bool isOn;

        public toggle(string toggle_name, bool is_on)
        {
            toggleName = toggle_name;
            isOn = is_on;
        }
    }

    public string toggleName;
    public Sprite onSprite;
    public Sprite offSprite;
    public bool changeTextColor;
    public Color onTextColor;
    public Color offTextColor;

    public void OBROZOToggle(toggle t)
    {
        if (t.toggleName == toggleName)
        {
            SpriteRenderer sr = gameObject.GetComponent<SpriteRenderer>();
            // Both sprites must be assigned; otherwise the sprite is left unchanged.
            if (sr != null && onSprite != null && offSprite != null)
            {
                sr.sprite = t.isOn ? onSprite:offSprite;
            }
            if (changeTextColor)
            {
                TextMesh text_mesh = gameObject.GetComponent<TextMesh>();
                if (text_mesh)
                {
                    text_mesh.color = t.isOn ? onTextColor : offTextColor;
                }
            }
        }

    }
}
