/*
 * Returns the first ship in the array whose object name matches, or null if none does.
 */
using UnityEngine;

public class ShipsProvider : MonoBehaviour
{
    public Ship[] ships;

    public Ship FindShip(string name)
    {
        foreach (Ship ship in ships)
        {
            if (ship.name == name)
            {
                return ship;
            }
        }

        return null;
    }
}
