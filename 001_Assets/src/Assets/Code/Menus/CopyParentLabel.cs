/*
 * Copies the parent's UILabel text onto this object's UILabel every frame, using labels found once
 * in Awake.
 */
using UnityEngine;

public class CopyParentLabel : MonoBehaviour {

    UILabel parentLabel;
    UILabel label;

    void Awake() {
        parentLabel = transform.parent.gameObject.GetComponent<UILabel>();
        label = gameObject.GetComponent<UILabel>();
    }

    void Update() {
        label.text = parentLabel.text;
    }

}
