/*
 * Keeps an attached animation in step with track time using a pair of pivot times.
 */
using UnityEngine;

public class SpaceObjectAnimation : MonoBehaviour
{
    public float TrackPivotTime;
    public float LocalPivotTime;

    public void UpdateToTrack(float trackTime)
    {
        // For example, local pivot 1, track pivot 10 and track time 12 give local time 3.
        var time = LocalPivotTime + (trackTime - TrackPivotTime);
        if ( time > 0 && !animation.isPlaying ) animation.Play();
        foreach ( AnimationState state in animation )  state.time = Mathf.Clamp(time, 0, state.length);
    }
}
