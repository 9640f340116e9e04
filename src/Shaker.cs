/*
 * Jitters a position on all three axes with sines whose amplitude shrinks to zero over the
 * duration.
 */
using UnityEngine;

public class Shaker : Distortion
{
    protected float _frequency;

    public Shaker(float startTime, float magnitude, float frequency, float duration)
        : base(startTime, magnitude, duration)
    {
        _frequency = frequency;
    }

    public override bool Offset(float time, ref Vector3 target)
    {
        var elapsed = time - _startTime;
        if (elapsed > _duration) return true;
        // The envelope is one minus the square root of progress, so it drops fastest early: about
        // 0.29 at half time and 0 at the end.
        var x = (1 - Mathf.Sqrt(elapsed / _duration));
        // Each axis gets a different multiplier, so the three sines run at different rates and do
        // not move in lockstep.
        target.x += _magnitude * x * Mathf.Sin(elapsed * _frequency * 103);
        target.y += _magnitude * x * Mathf.Sin(elapsed * _frequency * 107);
        target.z += _magnitude * x * Mathf.Sin(elapsed * _frequency * 109);
        return false;
    }
}
