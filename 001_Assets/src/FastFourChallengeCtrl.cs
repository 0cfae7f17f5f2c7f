/*
 * On enable, takes one pending car unlock alert, darkens the matching button and opens the car
 * reward dialog. When that dialog closes, the same button plays its unlock effect.
 */
using UnityEngine;
using System.Collections;

public class FastFourChallengeCtrl : MonoBehaviour
{
    public FastFourChallengeCtrlButton[] Buttons;

    public CarRewardCtrl carRewardCtrl;

    void OnEnable()
    {
        // Only one alert is dequeued per enable; any further alerts wait for later enables.
        if ( RewardsLogic.ff_car_unlock_alert_count > 0 )
        {
            string unlockedCarId = RewardsLogic.deque_ff_car_unlock_alert();
            foreach ( FastFourChallengeCtrlButton button in Buttons )
            {
                if ( button.CarId == unlockedCarId )
                {
                    StartCoroutine( ForceStartDark( button ) );
                    break;
                }
            }

            CarRewardCtrl.car_id = unlockedCarId;
            carRewardCtrl.OnSimpleClose += () =>
            {
                foreach ( FastFourChallengeCtrlButton button in Buttons )
                {
                    if ( button.CarId == unlockedCarId )
                    {
                        button.DoNewlyUnlockedEffect();
                        break;
                    }
                }
            };
            carRewardCtrl.gameObject.SetActive( true );
        }
    }

    private IEnumerator ForceStartDark( FastFourChallengeCtrlButton button )
    {
        // The flag is set one frame later, after the current frame's enable calls have run, rather
        // than at once.
        yield return null;
        button.ForceStartDark = true;
    }
}
