/*
 * Implements a drop-down picker: a header toggle opens and closes a grid of items instantiated
 * from a prefab. Picking an item stores it as the current selection, updates the header text and
 * raises onSelect. Populate rebuilds the items from ItemDesc entries and records which one Reset
 * should select, and Selection returns the chosen item's id. Toggled raises onOpen or onClose when
 * the header toggle changes. An optional coroutine flags items that are far from the menu
 * vertically as disabled for performance.
 */
using System.Collections;
using UnityEngine;
using eltero;

public class DropDownMenu : MonoBehaviour {
    public UIToggle headerToggle;
    public UILabel headerText;
    public GameObject optionalDefaultHeader;
    public UIGrid items;
    /// <summary>
    /// The item that Reset selects; Populate overwrites it, and ClearAllItems clears it.
    /// </summary>
    public DropDownMenuItem firstSelectedItem;
    public GameObject MenuItemPrefab;

    private DropDownMenuItem currentSelection;
	/// <summary>
	/// Holds the items created by Populate; only the cull coroutine reads it.
	/// </summary>
	private DropDownMenuItem[] dropDownMenuItems = new DropDownMenuItem[0];

	/// <summary>
	/// Zero or less disables culling; otherwise it is the vertical world distance from the menu
	/// beyond which items are flagged.
	/// </summary>
	public float CullRangeHackDist = 0f;

    public int Count {
        get {
            return items.transform.childCount;
        }
    }

    public bool FirstItemIsSelected {
        get {
            return currentSelection != null && currentSelection == firstSelectedItem;
        }
    }

    public delegate void OnClick();

    public event OnClick onOpen;
    public event OnClick onClose;
    public event OnClick onSelect;

    public struct ItemDesc {
        public string id;
        public string labelToken;
        public bool noLocalization;
    }

    /// <summary>
    /// Does not select anything by itself; a later Reset selects the default item. An index outside
    /// the range leaves firstSelectedItem null, so Reset then selects nothing.
    /// </summary>
    public void Populate(ItemDesc[] itemDescs, int firstSelectedItemInd = 0) {
        ClearAllItems();

        var childList = items.GetChildList();

		dropDownMenuItems = new DropDownMenuItem[itemDescs.Length];
        for (var i = 0; i < itemDescs.Length; i++) {
            ItemDesc desc = itemDescs[i];
            GameObject menuItem = Instantiate(MenuItemPrefab) as GameObject;
            menuItem.SetActive(true);
            menuItem.transform.SetParent(items.transform, false);
            childList.Add(menuItem.transform);

            DropDownMenuItem dropDownMenuItem = menuItem.GetComponent<DropDownMenuItem>();
            dropDownMenuItem.Set(desc.id, desc.labelToken, desc.noLocalization);

			dropDownMenuItems[i] = dropDownMenuItem;
            if (i == firstSelectedItemInd) {
                firstSelectedItem = dropDownMenuItem;
            }
        }

        // Asks the grid to lay out the new items again.
        items.repositionNow = true;
    }

    public void ClearAllItems() {
        firstSelectedItem = null;
        currentSelection = null;

        if (optionalDefaultHeader != null) {
            headerText.gameObject.SetActive(true);
            optionalDefaultHeader.SetActive(false);
        }

        items.GetChildList().Clear();

        for (var i = 0; i < items.transform.childCount; i++) {
            Destroy(items.transform.GetChild(i).gameObject);
        }
        // Destroy is deferred, so the children are also detached at once; otherwise childCount,
        // Count and Select would still see them this frame.
        items.transform.DetachChildren();

		dropDownMenuItems = new DropDownMenuItem[0];
    }

    public void Select(int index) {
        // Out-of-range indices are ignored.
        if (index >= 0 && index < items.transform.childCount) {
            Selected(items.transform.GetChild(index).gameObject);
        }
    }

    /// <summary>
    /// Hides the list and reselects the default item, which also raises onSelect.
    /// </summary>
    public void Reset() {
        items.gameObject.SetActive(false);
        headerToggle.optionCanBeNone = true;
        if (firstSelectedItem != null) {
            Selected(firstSelectedItem.gameObject);
        }
    }

    public void Close() {
        headerToggle.value = false;
    }

    public string Selection {
        get {
            // Valid only once an item is selected; currentSelection is null after ClearAllItems or
            // when no default was selected.
            return currentSelection.id;
        }
    }

    public void Selected(GameObject obj) {
        // The header closes on every pick before the selection changes.
        headerToggle.value = false;
        currentSelection = obj.GetComponent<DropDownMenuItem>();
        RefreshHeaderTitle();
        if (onSelect != null) {
            onSelect();
        }
    }

    /// <summary>
    /// Mirrors the header toggle: shows or hides the item grid, then raises onOpen or onClose.
    /// </summary>
    public void Toggled() {
        bool value = headerToggle.value;
        items.gameObject.SetActive(value);
        if (value) {
            if (onOpen != null) {
                onOpen();
            }
        }
        else if (onClose != null) {
            onClose();
        }
    }

	/// <summary>
	/// Shows the list for two frames while the grid repositions, then hides it again.
	/// </summary>
	public IEnumerator PreSpawnHack() {
		items.gameObject.SetActive(true);
		items.repositionNow = true;
		yield return null;
		yield return null;
		items.gameObject.SetActive(false);
		yield return null;
	}

	void Awake() {
        Reset();
    }

    void OnEnable() {
        RefreshHeaderTitle();

		if (CullRangeHackDist > 0f) {
			StartCoroutine(CullRangeHackCR());
		}
	}

    private void RefreshHeaderTitle() {
        if (currentSelection != null) {
            var locComp = currentSelection.label.GetComponent<UILocalize>();
            // Uses the label's localization key when it has one, and otherwise the label text as
            // it stands.
            headerText.text = locComp.key != string.Empty ? Language.Get(locComp.key) : currentSelection.label.text;
        }
        else {
            headerText.text = string.Empty;
        }

        if (optionalDefaultHeader != null) {
            // When the first item is selected, the optional default header replaces the normal
            // header text.
            headerText.gameObject.SetActive(!FirstItemIsSelected);
            optionalDefaultHeader.SetActive(FirstItemIsSelected);
        }
    }

	/// <summary>
	/// Runs while the menu is enabled and yields twice per pass, so it checks every second frame.
	/// With a distance of 2 and the menu at y=0, an item at y=-2.5 is flagged and one at y=-1.5 is
	/// not.
	/// </summary>
	IEnumerator CullRangeHackCR() {
		while (true) {
			yield return null;

			var ourPosish = transform.position.y;

			for (var i = 0; i < dropDownMenuItems.Length; i++) {
				var dropDownMenuItem = dropDownMenuItems[i];
				var child = dropDownMenuItem.transform;

				var shouldCull = Mathf.Abs(child.position.y - ourPosish) > CullRangeHackDist;
				dropDownMenuItem.PerformanceDisabled = shouldCull;
			}

			yield return null;
		}
	}
}
