/*
 * FloatSmoother for a Vector3: the velocity is capped by maxSpeed, changes by at most acceleration
 * per second, brakes in time to stop at the target Value and never passes it.
 */
using UnityEngine;

public class Vector3Smoother
{
    private readonly float _maxSpeed;
    private readonly float _acceleration;
    private Vector3 _velocity;

    public Vector3Smoother(Vector3 initial, float maxSpeed, float acceleration)
    {
        Value = ActualValue = initial;
        _maxSpeed = maxSpeed;
        _acceleration = acceleration;
    }

    public Vector3 Value { get; set; }
    public Vector3 ActualValue { get; private set; }

    public void Update(float dt)
    {
        Vector3 offset = Value - ActualValue;
        float distance = offset.magnitude;
        Vector3 desired = offset.normalized * Mathf.Min(_maxSpeed, Mathf.Sqrt(2f * _acceleration * distance));
        _velocity = Vector3.MoveTowards(_velocity, desired, _acceleration * dt);
        Vector3 step = _velocity * dt;
        if (Vector3.Dot(step, offset) >= distance * distance)
        {
            ActualValue = Value;
            _velocity = Vector3.zero;
        }
        else
        {
            ActualValue += step;
        }
    }
}
