using UnityEngine;
using System.Collections.Generic;

public static class TrackUtil
{
    /// <summary>
    /// Slot 0 gets a car of the track's class and slot 1 one of the player's class, each falling
    /// back when none matches. Later slots are random and may repeat earlier picks.
    /// </summary>
    public static string[] ChooseOpponents(int num_opponents, string player_car_id, string track_id)
    {
        string[] opponents = new string[num_opponents];

        // boss levels: only 1 'opponent' and that is self
        if(num_opponents == 0) {
            // Returns an empty array when there are no opponents.
            return opponents;
        }

        // build the new car pool without the player's car
        List<string> excluded_car_pool = new List<string>(CarResourceManager.car_ids_not_excluded.Length);
        foreach(string carIdInPool in CarResourceManager.car_ids_not_excluded)
        {
            if(carIdInPool != player_car_id)
                excluded_car_pool.Add(carIdInPool);
        }

        // Prepare to find a random car that matches the track type, and a random car that matches the car type
        string[] available_car_ids = excluded_car_pool.ToArray();
        // RemapTrackType yields only Race or OffRoad, so the track's opponent class becomes Racer
        // or OffRoad.
        Track.Type trackType = RemapTrackType(Track.env_to_type(TrackResourceManager.properties(track_id).environment));
        CarResourceManager.VehicleClass trackCarType = RemapCarClass(CarResourceManager.VehicleClass.Sedan);
        CarResourceManager.VehicleClass carType = RemapCarClass(CarResourceManager.properties(player_car_id).vehicle_class);
        switch(trackType)
        {
            case Track.Type.Race: trackCarType = CarResourceManager.VehicleClass.Racer; break;
            case Track.Type.City: trackCarType = CarResourceManager.VehicleClass.Sedan; break;
            case Track.Type.OffRoad: trackCarType = CarResourceManager.VehicleClass.OffRoad; break;
            case Track.Type.Workshop: trackCarType = CarResourceManager.VehicleClass.OffRoad; break;
        }

        // look for a car belonging to the track's type

        string foundCar = FindOpponent(available_car_ids, trackCarType);

        // fallback
        // look for a car belonging to the player car's class
        if(foundCar == null)
        {
            foundCar = FindOpponent(available_car_ids, carType);
            if(foundCar == null)
                foundCar = FindRandomOpponent(available_car_ids);
        }

        opponents[0] = foundCar;

        // Find an opponent of the class of the player's car
        foundCar = FindOpponent(available_car_ids, carType, opponents[0]);

        // fallback
        // try any opponent
        if(foundCar == null)
        {
            foundCar = FindOpponent(available_car_ids, trackCarType, opponents[0]);
            if(foundCar == null)
                foundCar = FindRandomOpponent(available_car_ids);
        }

        // opponents[1] is written only when the array has room for it.
        if(num_opponents > 1)
            opponents[1] = foundCar;
        
        // use whatever for the next couple opponents
        for(int i = 2; i < num_opponents; ++i)
        {
            foundCar = FindRandomOpponent(available_car_ids);
            opponents[i] = foundCar;
        }

        return opponents;
    }

    /// <summary>
    /// Starter and City collapse to Race. Every other type becomes OffRoad.
    /// </summary>
    public static Track.Type RemapTrackType(Track.Type trackType)
    {
        // Starter and City => Race
        if(trackType == Track.Type.Starter || trackType == Track.Type.City)
            return Track.Type.Race;
        // Everything else is OffRoad
        return Track.Type.OffRoad;
    }
    
    /// <summary>
    /// Collapses the vehicle classes to four groups: Racer, Sedan, OffRoad and HugeTruck. A
    /// HugeTruck only matches another HugeTruck.
    /// </summary>
    public static CarResourceManager.VehicleClass RemapCarClass(CarResourceManager.VehicleClass carClass)
    {
        // All Racers find another racer
        if(carClass == CarResourceManager.VehicleClass.Motorcyle || carClass == CarResourceManager.VehicleClass.Racer || carClass == CarResourceManager.VehicleClass.Sports)
            return CarResourceManager.VehicleClass.Racer;
        else
        // All Sedans find another Sedan
        if(carClass == CarResourceManager.VehicleClass.Sedan)
            return CarResourceManager.VehicleClass.Sedan;
        else
        // A Truck and Van find OffRoad
        if(carClass == CarResourceManager.VehicleClass.OffRoad || carClass == CarResourceManager.VehicleClass.Van || carClass == CarResourceManager.VehicleClass.Truck)
            return CarResourceManager.VehicleClass.OffRoad;
        else
        // HugeTrucks 2v2 each other
        if(carClass == CarResourceManager.VehicleClass.HugeTruck)
            return CarResourceManager.VehicleClass.HugeTruck;
        else
        // All else find a Sedan
            return CarResourceManager.VehicleClass.Sedan;
    }

    /// <summary>
    /// Scans from a random start and wraps around, returning the first car whose remapped class
    /// matches, or null. For example, with 5 cars and start 3, it checks 3, 4, 0, 1, 2.
    /// </summary>
    private static string FindOpponent(string[] carList, CarResourceManager.VehicleClass carClass, string excludeName = "")
    {

        int randomCarStartIndex = Random.Range(0, carList.Length);
        for(int i = 0; i < carList.Length; ++i)
        {
            // If we've reach the end, retrace from the start
            int index = (i + randomCarStartIndex) % carList.Length;

            // Compare the car's remapped class
            if(carList[index] != excludeName && RemapCarClass(CarResourceManager.properties(carList[index]).vehicle_class) == carClass)
            {
                return carList[index];
            }
        }

        return null;
    }

    private static string FindRandomOpponent(string[] carList)
    {
        // Random.Range with int bounds excludes the maximum, so any index in the list can be
        // picked.
        return carList[Random.Range(0, carList.Length)];
    }
}
