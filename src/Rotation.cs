/*
 * Spins a transform about a random axis until a fixed duration elapses, then reports completion by
 * returning true.
 */
using UnityEngine;

public class Rotation
{
    private float _startTime;
    private float _duration;
    private float _targetAngle;
    private Vector3 _axis;

    public Rotation(float startTime, float duration, float flips)
    {
        _startTime = startTime;
        _duration = duration;
        // The target angle is in radians, one full turn per flip.
        _targetAngle = flips * Mathf.PI * 2;
        _axis = UnityEngine.Random.onUnitSphere;
    }

    public bool Rotate(float time, Transform target)
    {
        var elapsed = time - _startTime;
        if (elapsed > _duration) return true;
        // The fourth root of progress eases the angle out, so at a quarter of the duration it is
        // already about 71% of the target.
        var angle = Mathf.Sqrt(Mathf.Sqrt(elapsed / _duration)) * _targetAngle;
        target.RotateAroundLocal(_axis, angle);
        return false;
    }
}
