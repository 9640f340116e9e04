/*
 * Boost() scales the object up to `peak` times its own scale at once, then eases it back to its own
 * scale over `duration` seconds.
 */
using UnityEngine;

public class ScaleBoosterComponent : MonoBehaviour
{
    public float peak = 1.5f;
    public float duration = 0.3f;

    private Vector3 _scale;
    private float _elapsed = -1f;

    public void Boost()
    {
        if (_elapsed < 0)
            _scale = transform.localScale;
        _elapsed = 0;
        transform.localScale = _scale * peak;
    }

    private void Update()
    {
        if (_elapsed < 0)
            return;
        _elapsed += Time.deltaTime;
        float t = duration > 0 ? Mathf.Clamp01(_elapsed / duration) : 1f;
        // Ease out: fast at first, slowing as it settles.
        transform.localScale = _scale * Mathf.Lerp(peak, 1f, 1f - (1f - t) * (1f - t));
        if (t >= 1f)
            _elapsed = -1f;
    }
}
