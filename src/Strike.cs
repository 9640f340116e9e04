/*
 * Pushes a position along a random direction, rising linearly to full magnitude at the strike
 * point and then settling through a damped cosine wobble.
 */
using UnityEngine;

public class Strike : Distortion
{
    private Vector3 _dir;
    private float _strikeTime = 0;

    public Strike(float startTime, float magnitude, float duration, float strikeTime, Vector3 up, Vector3 side)
        : base(startTime, magnitude, duration)
    {
        var angle = Random.value * Mathf.PI * 2;
        // The absolute cosine keeps the up component non-negative, while the side component may
        // point either way.
        _dir = up * Mathf.Abs(Mathf.Cos(angle)) + side * Mathf.Sin(angle);
        // Clamping keeps both divisors below above zero.
        _strikeTime = Mathf.Clamp(strikeTime, 0.01f, 0.99f);
    }
    public override bool Offset(float time, ref Vector3 target)
    {
        var elapsed = time - _startTime;
        if (elapsed > _duration) return true;
        var x = elapsed / _duration;
        if (x < _strikeTime) x = x / _strikeTime;
        else
        {
            x = (x - _strikeTime) / (1.0f - _strikeTime);
            // Halfway through the settle phase, x = 0.5 gives 0.5 × (cos 1.5π + 1) / 2 = 0.25, and
            // x reaches 0 at the end.
            x = (1.0f - x) * (Mathf.Cos(x * Mathf.PI * 3) + 1f) / 2f;
        }
        target.x += _magnitude * x * _dir.x;
        target.y += _magnitude * x * _dir.y;
        target.z += _magnitude * x * _dir.z;
        return false;
    }
}
