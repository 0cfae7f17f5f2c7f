/*
 * Holds one drop-down entry's id and label, and can switch off listed objects and colliders while
 * the entry is performance-disabled.
 */
using UnityEngine;

public class DropDownMenuItem : MonoBehaviour {
    public UILabel label;
    public string id;

	public GameObject[] PerformanceDisableObjects;
	public Collider[] PerformanceDisableColliders;

	private bool performanceDisabled = true;

	public bool PerformanceDisabled {
		get {
			return performanceDisabled;
		}
		set {
			// The flag starts true, so setting true first changes nothing and the listed objects
			// keep their scene state until it is set false.
			if (value != performanceDisabled) {
				performanceDisabled = value;

				foreach (GameObject go in PerformanceDisableObjects) {
					go.SetActive(!value);
				}

				foreach (Collider collider in PerformanceDisableColliders) {
					collider.enabled = !value;
				}
			}
		}
	}

    public void Set(string id, string labelToken, bool noLocalization) {
        this.id = id;
        this.label.text = labelToken;
        var localize = label.GetComponent<UILocalize>();
        localize.enabled = !noLocalization;
        if (!noLocalization) {
            localize.key = labelToken;
        }
    }
}
