/*
 * Holds a coin award per car, read from the s16 title setting as JSON whose car_coin_awards object
 * maps car ids to numbers. A car counts as an S16 car only if it has an entry, and a car without
 * one awards 0.
 */
using UnityEngine;

using System;
using System.Collections.Generic;
using System.Collections;

using eltero;

public class S16Cars : MonoSingleton<S16Cars>
{
    private Dictionary<string, int> carCoinAwards = new Dictionary<string, int>();

    public bool IsS16Car(string carId)
    {
        return carCoinAwards.ContainsKey(carId);
    }

	public int CoinAward(string carId)
	{
		int awardValue = 0;
		carCoinAwards.TryGetValue(carId, out awardValue);
		return awardValue;
	}

	public void RefreshFromGoop()
    {
		// Nothing changes while title settings are unavailable or the s16 setting is empty; the
		// previous table is kept.
		if (GoopManager.instance.are_title_settings_available)
        {
            string encodedSettings = GoopManager.instance.get_title_setting_str("s16", string.Empty);
            if (!string.IsNullOrEmpty(encodedSettings))
            {
                try
                {
                    Hashtable settingsModel = (Hashtable)MiniJSON.jsonDecode(encodedSettings);

                    Hashtable awards = (Hashtable)settingsModel["car_coin_awards"];
                    this.carCoinAwards.Clear();
                    foreach(var key in awards.Keys)
                    {
                        // JSON numbers decode as double and are truncated to int, so 2.9 becomes
                        // 2.
                        this.carCoinAwards.Add((string)key, (int)((double)awards[key]));
                    }
                }
                catch(Exception e)
                {
                    Debug.LogWarning("Could not decode s16 info:" + e.ToString());
                }
            }
        }
    }
}
