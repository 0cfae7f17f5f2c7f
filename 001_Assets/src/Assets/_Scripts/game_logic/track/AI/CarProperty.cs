/* CarProperty:- The physics settings of one car class, kept on the car-class prefabs (CarsManager.carProperty).
 *   Car reads the masses and surface drags, and per track type (Track.Type as an index) the power, turn speed,
 *   grip, drags and top speed, each lerped from its base to its Max value by the car's upgrades.
 */
using UnityEngine;

public class CarProperty : MonoBehaviour
{
    [System.Serializable]
    public class TrackProperty
    {
        public float power          = 1500.0f;
        public float powerMax       = 2000.0f;
        public float turnSpeed      = 1.0f;
        public float turnSpeedMax   = 1.5f;
        public float grip           = 1.0f;
        public float gripMax        = 1.5f;
        public float rollDrag       = 1.0f;
        public float angularDrag    = 5.0f;
        public float topSpeed       = 1.0f;
        public float topSpeedMax    = 1.25f;
    }

    public float carMass        = 1.0f;
    public float carBreakDrag   = 3.0f;

    // extra linear drag on each surface layer
    public float carWaterDrag   = 2.0f;
    public float carOilDrag     = 0.5f;
    public float carMudDrag     = 3.0f;
    public float carGravelDrag  = 1.0f;

    // one entry per Track.Type: Race, OffRoad, City, Workshop
    public TrackProperty[] trackProperty = { new TrackProperty(), new TrackProperty(), new TrackProperty(), new TrackProperty() };
}
