using System;
using UnityEngine;
using eltero;

public class CollectionCarPodSmallCtrl : MonoBehaviour
{
	public string car_id;
	public GameObject carText;
	public GameObject carSprite;
	public GameObject lockedIcon;
	public GameObject purchasedIcon;
	public GameObject scannedIcon;
	public bool isSmall = true;

	public void SetCar(string carId)
	{
		var sprite = carSprite.GetComponent<UITexture>();
		this.car_id = carId;
		var car_properties = CarResourceManager.properties(this.car_id);
		var state = Progress.car_state(this.car_id);

		// Return the currently loaded thumbnail to the AssetBundleManager
        if (sprite.mainTexture != null) {
			MonoSingleton<AssetBundleManager>.Instance.return_texture((Texture2D) sprite.mainTexture);
		}

		// We need to track the car id in the requested closure, because when the closure for
		// the garage texture returns, we can have already loaded a different car.  In that case
		// we need to throw away the return value.
        var prev_car_id = this.car_id;

		// There are two cases:
		//
		//   A. Load the garage texture.  A thumbnail may be returned synchronously
		//      while the garage texture is loaded; we get called back later with the
		//      garage texture.  If it succeeds, we swap out the thumbnail for the garage
		//      texture.  If it fails, we just keep the thumbnail.
		//
		//   B. Return the thumbnail immediately, and we don't need to do any special
		//      handling.

		// Gets the thumbnail or the preview if this is for the mini collection
		Texture2D result = this.isSmall ?
			MonoSingleton<AssetBundleManager>.Instance.load_car_thumbnail_texture(car_id) :
			MonoSingleton<AssetBundleManager>.Instance.load_car_garage_texture(
				car_id,
				delegate (Texture2D updated_tex) {
					// garage texture was loaded.

					if (this.gameObject.activeInHierarchy && this.car_id == prev_car_id) {
						this.gameObject.GetComponent<CarImagePreview>().Set(updated_tex, false);
					} else {
						// UI changed since this request was made.
						MonoSingleton<AssetBundleManager>.Instance.return_texture(updated_tex);
					}
				},
				delegate () {
					this.gameObject.GetComponent<CarImagePreview>().LoadFailed();
				});
		this.gameObject.GetComponent<CarImagePreview>().Set(result, !isSmall && MonoSingleton<AssetBundleManager>.Instance.was_thumbnail_loaded_instead_of_car_garage_texture());

        // set text of car label
        var label = this.carText.GetComponent<UILabel>();
        label.text = car_properties.name;

        // show unlocked/locked icon
        this.scannedIcon.SetActive(state.scanned);
        this.purchasedIcon.SetActive(!state.scanned && state.unlocked);
        this.lockedIcon.SetActive(!state.scanned && ! state.unlocked);
	}

	public void Awake()
	{
	}
}
