/*
 * Drives the car collection screen: a paged grid of car pods, filtered and sorted by three
 * drop-down menus, and a detail panel for the selected car with garage, race, buy and scan
 * actions. Awake fills the mini-collection menu, resets the menus and gathers each child of the
 * grids into carPods; Start then wires the menus' open, close and select events. OnEnable and each
 * filter selection run UpdateCars, which rebuilds car_ids and shows page 0; ShowPage gives each
 * visible pod one id. Buying deducts carCost coins, marks the car unlocked in Progress, reports
 * the purchase and redraws the current page with the car still selected.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using eltero;

public class CollectionCtrl : MonoBehaviour
{

	public GameObject selectedCar;
	public GameObject selectedCarGarageButton;
	public GameObject selectedCarRaceButton;
	public GameObject selectedCarBuyButton;
	public GameObject selectedCarScanButton;

    public GameObject carView;
    public GameObject purchaseView;
    public GameObject errorView;
    public GameObject goldenCarNotAvailErrorView;

	public UILabel costText;
    /// <summary>
    /// Used both for the coin check in BuyCar and for the price text on the buy label and costText.
    /// </summary>
    public int carCost = 3000;

    /// <summary>
    /// Every child of every grid, in grid order; a page shows at most this many cars, even if
    /// perPage is larger.
    /// </summary>
    private List<GameObject> carPods;
    private int perPage = 8;
    /// <summary>
    /// Filtered and sorted ids; UpdateCars rebuilds this list and paging reads from it.
    /// </summary>
    private List<string> car_ids;
    private int currentPage;

    public UIGrid[] grids = new UIGrid[2];

    public GameObject pagePrev;
    public GameObject pageNext;

    public DropDownMenu carsFiltersDropdown;
    public DropDownMenu miniCollectionFiltersDropdown;
    public DropDownMenu sortFiltersDropdown;

	/// <summary>
	/// Parsed from carsFiltersDropdown's selection id.
	/// </summary>
	enum AllOrOwnedCarFilters {
		All,
		Owned,
	};
	/// <summary>
	/// Parsed from sortFiltersDropdown's selection id; a tie on any key falls back to name order.
	/// </summary>
	enum CarFilters {
		Name,
		Newest,
		Make,
		Color,
		Style,
	};

    public UILabel buyLabel;

    public void MenuOpened() {
        // For some reason it keeps carImagePreview object around, (and disabled)
        // and so the thumbnail is still visible while a car is loading.
        // We don't want this, so simulate a selected car being deleted when menu is opened
        UnselectCar();
        // Hides the grids and paging arrows while a menu is open; MenuClosed shows them again.
        ShowGrid(false);
    }

    public void MenuClosed() {
        ShowGrid(true);
    }

    public void FilterSelected() {
        UpdateCars();
    }

    public void ResetAllFilters() {
        carsFiltersDropdown.Reset();
        miniCollectionFiltersDropdown.Reset();
        sortFiltersDropdown.Reset();
    }


    private void ShowGrid(bool value) {
        foreach (var grid in grids) {
            grid.gameObject.SetActive(value);
        }
        pagePrev.SetActive(value);
        pageNext.SetActive(value);
    }

    /// <summary>
    /// Wraps to the first page after the last: 17 cars give 3 pages, so from page 2 it goes to page
    /// 0.
    /// </summary>
    public void NextPage() {
        var newPage = currentPage + 1;
        if (newPage >= PagesCount())
        {
            newPage = 0;
        }
        ShowPage(newPage);
    }

    public void PrevPage() {
        var newPage = currentPage - 1;
        // From page 0 it wraps to the last page, PagesCount() - 1.
        ShowPage((newPage < 0) ? (PagesCount() - 1) : newPage);
    }

    public void CarPodClick(GameObject button) {
		// The clicked pod carries the car id it was given by ShowPage.
		var carInfo = button.GetComponent<CollectionCarPodSmallCtrl>();
		SelectCar(carInfo.car_id);
        return;
    }

    public void UnselectCar() {
        this.selectedCar.SetActive(false);
    }

    public void ShowCarView()
    {
        // The four views are mutually exclusive; each Show method turns one on and the other three
        // off.
        this.carView.SetActive(true);
        this.purchaseView.SetActive(false);
        this.errorView.SetActive(false);
        this.goldenCarNotAvailErrorView.SetActive(false);
    }
    public void ShowBuyView()
    {
        this.carView.SetActive(false);
        this.purchaseView.SetActive(true);
        this.errorView.SetActive(false);
        this.goldenCarNotAvailErrorView.SetActive(false);
    }
    public void ShowErrorView()
    {
        this.carView.SetActive(false);
        this.purchaseView.SetActive(false);
        this.errorView.SetActive(true);
        this.goldenCarNotAvailErrorView.SetActive(false);
    }
    public void ShowGoldenCarNotAvailErrorView()
	{
        this.carView.SetActive(false);
        this.purchaseView.SetActive(false);
        this.errorView.SetActive(false);
        this.goldenCarNotAvailErrorView.SetActive(true);
    }

    // Purchase a car.
    public void BuyCar(string car_id) {

        // Purchase the car without scanning the code.

        var car_state = Progress.car_state(car_id);
        var player_state = Progress.player_state();

        // Only a car that is neither unlocked nor scanned can be bought; any other car logs an
        // error and closes the detail panel.
        if ((car_state.unlocked == false) && (car_state.scanned == false)) {
            // With too few coins, the error view is shown and nothing is changed.
            if (player_state.coins >= carCost) {

                if (car_id == CarResourceManager.mission_madness_golden_car_id && !RewardsLogic.can_purchase_golden_car) {
                    this.ShowGoldenCarNotAvailErrorView();
                } else {

                    // The car is saved as unlocked, then the coin total is reduced and saved: 5000
                    // coins become 2000 at the default cost of 3000.
                    car_state.unlocked = true;
                    Progress.set_car_state(car_id, car_state);

                    player_state.coins = player_state.coins - carCost;
                    Progress.set_player_state(player_state);

                    RewardsLogic.car_purchased(car_id);

                    GoopManager.VehicleUnlockEvent evt = new GoopManager.VehicleUnlockEvent();
					evt.vehicle_id = car_id;
					// The flags mark this unlock as a purchase, not a scan, a code entry or a
					// reward.
					evt.vehicle_scanned = "0";
					evt.vehicle_code_entry = "0";
					evt.vehicle_purchased = "1";
					evt.vehicle_rewarded = "0";
					evt.input_error = string.Empty;
					evt.input_time = 0.0f;
					GoopManager.instance.send_vehicle_unlock(evt, null);

                    // Redraws the detail panel, so the buy and scan buttons hide and the garage
                    // and race buttons show.
                    SelectCar(car_id);

                    // show page and keep selected car
                    ShowPage(currentPage, true);

                    TealiumManager.SendCarPurchaseEvent(car_id, 0);
                }
            } else {
                this.ShowErrorView();
            }



        }
        else
        {
            Debug.LogError("Attempt to purchased already owned car.  car_id=" + car_id);
            UnselectCar();
        }
    }

    public void SelectCar(string car_id) {
        var state = Progress.car_state (car_id);
        this.selectedCar.SetActive (true);

        this.ShowCarView();

        this.selectedCar.GetComponent<CollectionCarPodSmallCtrl> ().SetCar (car_id);

        // Garage and race are offered for owned cars; buy and scan are offered for all others.
        this.selectedCarGarageButton.SetActive (state.scanned || state.unlocked);
        this.selectedCarRaceButton.SetActive (state.scanned || state.unlocked);
        this.selectedCarBuyButton.SetActive (!state.scanned && !state.unlocked);
        this.selectedCarScanButton.SetActive (!state.scanned && !state.unlocked);
        string buyLang = Language.Get ("GARAGE_BUY");
        this.costText.text = buyLang + " " + Language.FormatInteger (this.carCost);

    }

    /// <summary>
    /// Same as GoGarage except for the destination screen.
    /// </summary>
    public void GoRace(string car_id) {
        GarageController.SaveCurrentCarId (car_id);
        GarageController.trackSelectCar (car_id);
        NavCtrl.Get().go ("environment");
    }

    public void GoGarage(string car_id) {
        GarageController.SaveCurrentCarId (car_id);
        GarageController.trackSelectCar (car_id);
        NavCtrl.Get().go("garage");
    }

    public void GoScan() {
        NavCtrl.Get().go("collect");
    }

    /// <summary>
    /// Takes the ids from pageNum*perPage onward, at most perPage of them. With 17 ids, page 2
    /// holds only id 16, so pod 0 shows it and every other pod is hidden.
    /// </summary>
    void ShowPage(int pageNum, bool keepSelected = false) {
        var ids = this.car_ids.Skip(this.perPage * pageNum).Take(this.perPage).ToArray ();
        if (!keepSelected)
        {
            UnselectCar();
        }
        for (var i = 0; i < this.carPods.Count; i++) {
            if (i < ids.Length) {
                this.carPods[i].SetActive(true);
                this.carPods[i].GetComponent<CollectionCarPodSmallCtrl> ().SetCar(ids[i]);
            } else {
                this.carPods[i].SetActive(false);
            }
        }
        this.currentPage = pageNum;
    }

    /// <summary>
    /// Ceiling of Count/perPage, computed as floor((n-1)/perPage)+1: 16 cars give floor(15/8)+1 = 2
    /// pages and 17 cars give 3. With no cars, -1/8 floors to -1, which gives 0.
    /// </summary>
    int PagesCount() {
        return (int)Mathf.Floor((float)(this.car_ids.Count - 1) / (float)this.perPage) + 1;
    }

	void UpdateCars() {
		Dictionary<string, CarResourceManager.Properties> cars = new Dictionary<string, CarResourceManager.Properties>();

		foreach (var car_id in CarResourceManager.car_ids_not_excluded) {
			CarResourceManager.Properties properties = CarResourceManager.properties(car_id);
			// An empty selection means the "all mini-collections" item is chosen.
			if (miniCollectionFiltersDropdown.Selection == string.Empty || miniCollectionFiltersDropdown.Selection == properties.minicollection) {
				cars.Add(car_id, properties);
			}
        }

		if (this.GetAllOrOwnedCarFilter() == AllOrOwnedCarFilters.Owned) {
			var available_car_ids = Progress.cars_available();
			// The keys are copied first, because removing entries while enumerating the
			// dictionary's own keys would throw.
			List<string> all_car_ids = new List<string> (cars.Keys);
			foreach (var key in all_car_ids) {
				if (!available_car_ids.Contains(key)) {
					cars.Remove(key);
				}
			}
        }

		var filter = this.GetCarFilter();

		this.car_ids = new List<string>(cars.Keys);
		// For every key except name, cars missing the field sort last: false.CompareTo(true) is
		// negative, so a car with a value comes before one without. Ties, including two missing
		// values, fall through to name order. Newest orders by release value, ascending.
		this.car_ids.Sort(delegate(string x, string y) {
			int result;
			switch (filter) {
			case CarFilters.Color:
				if (cars[x].color.Trim() == string.Empty || cars[y].color.Trim() == string.Empty) {
					result = (cars[x].color.Trim() == string.Empty).CompareTo(cars[y].color.Trim() == string.Empty);
					break;
				}
				result = cars [x].color.CompareTo (cars [y].color);
				break;
			case CarFilters.Make:
				if (cars[x].make.Trim() == string.Empty || cars[y].make.Trim() == string.Empty) {
					result = (cars[x].make.Trim() == string.Empty).CompareTo(cars[y].make.Trim() == string.Empty);
					break;
				}
				result = cars [x].make.CompareTo (cars [y].make);
				break;
			case CarFilters.Newest:
				if (cars[x].release == 0 || cars[y].release == 0) {
					result = (cars[x].release == 0).CompareTo(cars[y].release == 0);
					break;
				}
				result = cars [x].release.CompareTo (cars [y].release);
				break;
			case CarFilters.Style:
				if (cars[x].style.Trim() == string.Empty || cars[y].style.Trim() == string.Empty) {
					result = (cars[x].style.Trim() == string.Empty).CompareTo(cars[y].style.Trim() == string.Empty);
					break;
				}
                    result = cars[x].style.CompareTo(cars[y].style);
				break;
			default:
                    // Name sorting returns directly, so it has no separate tie-break.
                    return cars[x].name.CompareTo(cars[y].name);
			}
			return result == 0 ? cars[x].name.CompareTo(cars[y].name) : result;
		});

		// Also hides the detail panel, since keepSelected defaults to false.
		ShowPage (0);
	}

	/// <summary>
	/// Any unrecognised id falls through default to All.
	/// </summary>
	AllOrOwnedCarFilters GetAllOrOwnedCarFilter() {
		switch (carsFiltersDropdown.Selection) {
		default:
		case "all-cars":
			return AllOrOwnedCarFilters.All;
		case "my-cars":
			return AllOrOwnedCarFilters.Owned;
		}
    }

	/// <summary>
	/// Any unrecognised id falls through default to Name.
	/// </summary>
	CarFilters GetCarFilter() {
		switch (this.sortFiltersDropdown.Selection) {
		default:
		case "name":
			return CarFilters.Name;
		case "style":
			return CarFilters.Style;
		case "make":
			return CarFilters.Make;
		case "color":
			return CarFilters.Color;
		case "newest":
			return CarFilters.Newest;
		}
	}

    void Start() {
        // All three menus share one set of handlers, so opening any menu hides the grid and any
        // selection reruns UpdateCars.
        this.carsFiltersDropdown.onOpen += this.MenuOpened;
        this.carsFiltersDropdown.onClose += this.MenuClosed;
        this.carsFiltersDropdown.onSelect += this.FilterSelected;
        this.miniCollectionFiltersDropdown.onOpen += this.MenuOpened;
        this.miniCollectionFiltersDropdown.onClose += this.MenuClosed;
        this.miniCollectionFiltersDropdown.onSelect += this.FilterSelected;
        this.sortFiltersDropdown.onOpen += this.MenuOpened;
        this.sortFiltersDropdown.onClose += this.MenuClosed;
        this.sortFiltersDropdown.onSelect += this.FilterSelected;

    }

    void Awake()
    {
        // Populate must come before the reset so that the mini-collection menu has a default item
        // to select. Events are hooked only in Start, so these resets do not trigger UpdateCars.
        this.miniCollectionFiltersDropdown.Populate(GetMiniCollectionItemDescs());

        ResetFilterDropdowns();

        this.carPods = new List<GameObject>();
        for (var j = 0; j < grids.Length; j++) {
            var transforms = grids[j].GetChildList();
            foreach (Transform t in transforms) {
                this.carPods.Add(t.gameObject);
            }
        }

        // Set once here; costText in SelectCar shows the same price for the detail panel.
        buyLabel.text = Language.Get("GARAGE_BUY") + " " + Language.FormatInteger(carCost);
    }

    void ResetFilterDropdowns() {
        carsFiltersDropdown.Reset();
        miniCollectionFiltersDropdown.Reset();
        sortFiltersDropdown.Reset();
    }

    void CloseFilterDropdowns() {
        carsFiltersDropdown.Close();
        miniCollectionFiltersDropdown.Close();
        sortFiltersDropdown.Close();
    }

    /// <summary>
    /// Each time the screen opens, the menus close, the detail panel hides and the list is rebuilt
    /// from the current filters.
    /// </summary>
    void OnEnable() {
        this.CloseFilterDropdowns();
        this.UnselectCar();
        UpdateCars();
    }

    /// <summary>
    /// Item 0 has an empty id meaning "all", which matches the empty-Selection test in UpdateCars.
    /// The other items use the raw mini-collection name as both id and unlocalised label.
    /// </summary>
    static DropDownMenu.ItemDesc[] GetMiniCollectionItemDescs() {
        string[] minicollections = CarResourceManager.minicollections_not_excluded;
        DropDownMenu.ItemDesc[] miniCollectionItemDescs = new DropDownMenu.ItemDesc[minicollections.Length + 1];
        miniCollectionItemDescs[0] = new DropDownMenu.ItemDesc { id = string.Empty, labelToken = "COLLECTION_ALL_MINICOLLECTIONS" };
        for (int i = 0; i < minicollections.Length; i++) {
            miniCollectionItemDescs[i+1] = new DropDownMenu.ItemDesc { id = minicollections[i], labelToken = minicollections[i], noLocalization = true };
        }
        return miniCollectionItemDescs;
    }
}
