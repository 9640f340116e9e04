/*
 * Moves ActualValue toward the target Value: the speed is capped by maxSpeed, changes by at most
 * acceleration per second, brakes in time to stop at the target and never passes it.
 */
using UnityEngine;

public class FloatSmoother
{
    private readonly float _maxSpeed;
    private readonly float _acceleration;
    private float _speed;

    public FloatSmoother(float initial, float maxSpeed, float acceleration)
    {
        Value = ActualValue = initial;
        _maxSpeed = maxSpeed;
        _acceleration = acceleration;
    }

    public float Value { get; set; }
    public float ActualValue { get; private set; }

    public void Update(float dt)
    {
        float distance = Value - ActualValue;
        float desired = Mathf.Sign(distance) * Mathf.Min(_maxSpeed, Mathf.Sqrt(2f * _acceleration * Mathf.Abs(distance)));
        _speed = Mathf.MoveTowards(_speed, desired, _acceleration * dt);
        float step = _speed * dt;
        if (step * distance >= 0 && Mathf.Abs(step) >= Mathf.Abs(distance))
        {
            ActualValue = Value;
            _speed = 0;
        }
        else
        {
            ActualValue += step;
        }
    }
}
