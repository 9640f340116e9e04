/*
 * Waits for an embedded clip to be ready to play; done at once when there is no clip.
 */
using UnityEngine;

public class EmbeddedClipLoader
{
    public EmbeddedClipLoader(AudioClip clip)
    {
        this.clip = clip;
    }

    public AudioClip clip { get; private set; }

    public bool isDone
    {
        get { return clip == null || clip.isReadyToPlay; }
    }
}
