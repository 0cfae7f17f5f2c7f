/*
 * Routes 2D collision events between cars and barrels to car or reward handling, depending on
 * which car holds state index 0.
 */
using UnityEngine;

/// <summary>
/// Attached to the player's car collision object 
/// </summary>
public class CarCollisionBehaviour : MonoBehaviour
{
    public Rigidbody2D rigid_body;

    void OnCollisionEnter2D(Collision2D collision)
    {
        Car other_car = collision.gameObject.GetComponent<Car>();
        Car self_car = gameObject.GetComponent<Car>();

		if (other_car != null)
		{
			// When the other car has index 0, only it handles the hit; otherwise an index-0 self
			// car earns a reward.
			if (other_car.state.index == 0)
				other_car.OnCollide(Car.e_ColliderType.CAR, collision);
			else
			if (self_car.state.index == 0)
				RewardsLogic.hit_opponent_car(other_car.state.index);
			return;
		}

		// Barrels are recognised by matching the object's name to the enum name.
		if (self_car.state.index == 0 && collision.gameObject.name == track.ObstacleManager.ObstacleType.Barrel.ToString())
		{
			self_car.OnCollide(Car.e_ColliderType.BARREL, collision);
			return;
		}
    }
}
