/*
 * Base for timed position distortions: subclasses add an offset to a vector and return true once
 * their duration has passed.
 */
using UnityEngine;

public abstract class Distortion
{
    protected float _magnitude;
    protected float _startTime;
    protected float _duration;

    public Distortion(float startTime, float magnitude, float duration)
    {
        _magnitude = magnitude;
        _startTime = startTime;
        _duration = duration;
    }

    public abstract bool Offset(float time, ref Vector3 target);
}
