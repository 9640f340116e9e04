/*
 * Pulses the scale between 1 and 1.25 times the Start scale every 0.9 s while the bound boolean is
 * true, or always when no Path is bound. Otherwise it holds the Start scale.
 */
using UnityEngine;

public class PulseAnimation : NguiBooleanBinding
{
    private Vector3 _minScale;
    private Vector3 _maxScale;
    private Vector3 _baseScale;
    private float _t0 = 0f;

	private float min = 1f;
	private float max = 1.25f;
	private float period = 0.9f;

    private bool _alwaysEnabled = true;
    private bool _enabled = true;

	protected override void ApplyNewValue(bool newValue)
	{
		// Restarting the clock on a false-to-true change makes each pulse begin at 1.125 times the
		// base scale and grow from there.
		if(!_enabled && newValue) {
			_t0 = Time.time;
		}

		_enabled = newValue;
    }

	public override void Start()
	{
		base.Start();

        _alwaysEnabled = string.IsNullOrEmpty(this.Path);

        _baseScale = transform.localScale;
		_minScale = transform.localScale * this.min;
		_maxScale = transform.localScale * this.max; 
	}

	void Update()
	{
        if (_alwaysEnabled || _enabled)
        {
            float t = (Mathf.Sin((Time.time - _t0) * Mathf.PI * 2 / this.period) + 1f) / 2f;
            transform.localScale = Vector3.Lerp(_minScale, _maxScale, t);
        }
        else
        {
            transform.localScale = _baseScale;
        }
	}
}
