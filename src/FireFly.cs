/*
 * Plain value holding an enabled flag, a position and a velocity.
 */
using UnityEngine;

public struct FireFly
{
    public bool Enabled;
    public Vector3 Position;
    public Vector3 Velocity;
}
