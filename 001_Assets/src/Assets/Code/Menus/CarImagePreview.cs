/*
 * Shows a car image on a node that carries either a SpriteRenderer or a UITexture, and switches it
 * between a full image and a thumbnail. Initialize runs once, from Awake or lazily from a public
 * Set. It records the node's original scale, box collider size and material so that thumbnail mode
 * can be undone. Both public Set overloads go through the private Set(bool), which rescales the
 * node and its collider, picks the material and toggles the loading text. The sprite path also
 * adds blur copies as child objects, which Clear removes again on each SetBlur and when the
 * component is disabled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using eltero;

public class CarImagePreview : MonoBehaviour {

    public Shader previewShader;
    public GameObject imageNode;
	public GameObject loadingText;

    /// <summary>
    /// Captured once; thumbnail mode multiplies this stored value rather than the current scale, so
    /// repeated Set calls never compound the downscale.
    /// </summary>
    private Vector3 originalScale;
    /// <summary>
    /// Only filled and applied when the node has a BoxCollider2D.
    /// </summary>
    private Vector3 originalBoxColliderSize;
    private Material originalMaterial;
    /// <summary>
    /// Created from previewShader on the first thumbnail Set and reused after that.
    /// </summary>
    private Material thumbnailMaterial;
    private SpriteRenderer spriteRenderer;
	private UITexture texture;
    private bool isThumbnail;
    /// <summary>
    /// Stays false if the renderer check fails, so each later Set call retries Initialize.
    /// </summary>
    private bool initialized;

    void Awake() {
        this.Initialize();
    }

    /// <summary>
    /// Uses a deferred destroy to drop any blur children that the sprite path added.
    /// </summary>
    void OnDisable() {
        this.Clear(false);
    }

    void Initialize() {
        if (this.initialized) { return; }

        this.spriteRenderer = this.imageNode.GetComponent<SpriteRenderer>();
		this.texture = this.imageNode.GetComponent<UITexture>();

        // True when both are missing or both are present; exactly one must exist, because
        // Set(Sprite) uses only spriteRenderer and Set(Texture2D) uses only texture.
        if ((this.spriteRenderer == null) == (this.texture == null)) {
            Debug.LogError("Node must have either a sprite renderer or a texture");
            return;
        }

        this.originalScale = this.imageNode.transform.localScale;

        if (this.imageNode.GetComponent<BoxCollider2D>() != null) {
            this.originalBoxColliderSize = this.imageNode.GetComponent<BoxCollider2D>().size;
        }

		// Kept so that leaving thumbnail mode restores the node's own material.
		if (this.spriteRenderer != null) {
			this.originalMaterial = this.spriteRenderer.material;
		} else {
			this.originalMaterial = this.texture.material;
		}

        // Starts hidden; Set(bool) shows it only in thumbnail mode.
        if (this.loadingText != null) {
			this.loadingText.SetActive(false);
		}

        this.initialized = true;
    }

    /// <summary>
    /// The sprite must be assigned before SetBlur, because the blur copies read
    /// spriteRenderer.sprite.
    /// </summary>
    public void Set(Sprite sprite, bool isThumbnail) {
        if (!this.initialized) { this.Initialize(); }
        this.spriteRenderer.sprite = sprite;
        this.spriteRenderer.material = this.Set(isThumbnail);
        this.SetBlur(isThumbnail);
    }

    public void Set(Texture2D texture, bool isThumbnail) {
        if (!this.initialized) { this.Initialize(); }
        this.texture.mainTexture = texture;
        this.texture.material = this.Set(isThumbnail);
        // Resizes the widget to the texture's pixel size; this path has no blur.
        this.texture.SetDimensions(texture.width, texture.height);
    }

    /// <summary>
    /// Shared by both overloads: applies thumbnail scaling and returns the material the caller
    /// should assign. With scale factor f, the node scales by f and the collider's local size
    /// divides by f, so the collider keeps its world-space size.
    /// </summary>
    private Material Set(bool isThumbnail) {
        this.isThumbnail = isThumbnail;
        // scale image
        this.imageNode.transform.localScale = this.originalScale * (isThumbnail ? AssetBundleManager.CAR_THUMBNAIL_DOWNSCALE_FACTOR : 1);
        if (this.imageNode.GetComponent<BoxCollider2D>() != null) {
            this.imageNode.GetComponent<BoxCollider2D>().size = this.originalBoxColliderSize / (isThumbnail ? AssetBundleManager.CAR_THUMBNAIL_DOWNSCALE_FACTOR : 1);
        }
        // use shader
        if (isThumbnail && this.thumbnailMaterial == null) {
            this.thumbnailMaterial = new Material(this.previewShader);
        }
        var material = isThumbnail ? this.thumbnailMaterial : this.originalMaterial;

        // show loading text in case garage texture hasn't loaded yet
        if (this.loadingText != null) {
			// The loading text stays visible while only a thumbnail is shown.
			this.loadingText.SetActive(isThumbnail);
			if (isThumbnail) {
                this.SetLoadingText(Language.Get("LOAD_LOADING"));
			}
        }

        return material;
    }

    /// <summary>
    /// Changes only the text, so the message is visible only if the last Set was a thumbnail.
    /// </summary>
    public void LoadFailed() {
        this.SetLoadingText(Language.Get("PREVIEW_UNAVAILABLE"));
    }

    /// <summary>
    /// Prefers a UILabel and falls back to a TextMesh; if the object has neither, nothing happens.
    /// </summary>
    void SetLoadingText(string text) {
        if (this.loadingText != null) {
            var label = this.loadingText.GetComponent<UILabel>();
            if (label != null) {
                label.text = text;
            } else {
                var mesh = this.loadingText.GetComponent<TextMesh>();
                if (mesh != null) {
                    mesh.text = text;
                }
            }
        }
    }

    void SetBlur(bool value) {
        if (this.spriteRenderer == null) {
            return;
        }
        // Immediate removal, so the old copies are gone before the new ones are parented; Destroy
        // would leave them in place until the end of the frame.
        this.Clear(true);
        if (value) {
            // Four copies offset diagonally by 0.005 local units, each at transparency 1/4 = 0.25
            // and at sortingOrder +1 to +4 above the original.
            var blurOffsets = new List<Vector3>();
            var displacement = 0.005f;
            blurOffsets.Add(new Vector3(displacement, displacement));
            blurOffsets.Add(new Vector3(displacement, -displacement));
            blurOffsets.Add(new Vector3(-displacement, displacement));
            blurOffsets.Add(new Vector3(-displacement, -displacement));

            var order = this.spriteRenderer.sortingOrder + 1;
            foreach (var offset in blurOffsets) {
                var node = new GameObject();
                node.AddComponent<SpriteRenderer>();
                node.GetComponent<SpriteRenderer>().sprite = this.spriteRenderer.sprite;
                node.GetComponent<SpriteRenderer>().material = new Material(this.previewShader);
                node.GetComponent<SpriteRenderer>().sortingLayerID = this.spriteRenderer.sortingLayerID;
				node.GetComponent<SpriteRenderer>().sortingLayerName = this.spriteRenderer.sortingLayerName;
                node.GetComponent<SpriteRenderer>().sortingOrder = order++;
                node.GetComponent<SpriteRenderer>().material.SetFloat("_Transparency", 1f / blurOffsets.Count);
                node.transform.parent = this.spriteRenderer.transform;
                node.transform.localPosition = offset;
                // A scale of one makes each copy match the parent sprite's size.
                node.transform.localScale = Vector3.one;
            }
        }
    }

    /// <summary>
    /// Removes every child of the sprite's transform, not only blur copies; they are listed first
    /// so that destroying them does not disturb the transform enumeration.
    /// </summary>
    private void Clear(bool immediate) {
        if (this.spriteRenderer == null) {
            return;
        }
        var children = new List<GameObject>();
        foreach (Transform child in this.spriteRenderer.transform) {
            children.Add(child.gameObject);
        }
        foreach (var child in children) {
            if (immediate) {
                GameObject.DestroyImmediate(child);
            } else {
                GameObject.Destroy(child);
            }
        }
    }

    /// <summary>
    /// Reflects the isThumbnail value from the most recent Set call.
    /// </summary>
    public bool IsThumbnail() { return this.isThumbnail; }
}
