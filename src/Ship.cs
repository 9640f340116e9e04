/*
 * Drives a ship's engine particle trails and explosion. Awake records each trail's starting size,
 * speed, lifetime and darkest color channel. Setting EngineBoost or EngineColor recomputes every
 * trail from those records, so repeated settings do not compound. Reset turns the engines on and
 * restores the scale, while Explode stops them, plays the explosion and shrinks the ship to
 * nothing.
 */
using UnityEngine;

public class Ship : MonoBehaviour
{
	public ParticleSystem[] _engineTrails;

	public ParticleSystem _explosion;

	private float[] _minColors;

	private float[] _startSizes;

	private float[] _startSpeeds;

	private float[] _startLifetimes;

	private float _boost;

	private Color _color;

	public float ColorBoost = 2f;
	
	public float SizeBoost = 1.5f;
	
	public float SpeedBoost = 0.2f;
	
	public float LifetimeBoost = 0.5f;

	void Awake()
	{
		_minColors = new float[_engineTrails.Length];
		_startSizes = new float[_engineTrails.Length];
		_startSpeeds = new float[_engineTrails.Length];
		_startLifetimes = new float[_engineTrails.Length];
		for (int i = 0; i < _engineTrails.Length; i++)
		{
			_minColors[i] = 
				Mathf.Min(_engineTrails[i].startColor.r,
				          Mathf.Min(_engineTrails[i].startColor.g,
				                    _engineTrails[i].startColor.b));
			_startSizes[i] = _engineTrails[i].startSize;
			_startSpeeds[i] = _engineTrails[i].startSpeed;
			_startLifetimes[i] = _engineTrails[i].startLifetime;
		}
	}

	public bool EngineTurnedOn {
		// Reports only the first trail's state, and false when there are no trails.
		get { return _engineTrails.Length > 0 && _engineTrails[0].isPlaying;}
		set {
			foreach (var eng in _engineTrails) {
				if (value)
					eng.Play();
				else
					eng.Stop();
			}
		}
	}

	public float EngineBoost
	{
		get { return _boost; }
		set {
			_boost = value;
			UpdateEngineSystems();
		}
	}

	public Color EngineColor
	{
		get { return _color; }
		set {
			_color = value;
			UpdateEngineSystems();
		}
	}

	/// <summary>
	/// mc is the trail's darkest channel raised by the boost, and each color channel is lifted to
	/// at least mc. A darkest channel of 0.2 with boost 1 and ColorBoost 2 gives mc 0.6, so red
	/// becomes (1, 0.6, 0.6). Size, speed and lifetime scale by 1 plus the boost times their own
	/// factor.
	/// </summary>
	private void UpdateEngineSystems()
	{
		for (int i = 0; i < _engineTrails.Length; i++)
		{
			float mc = Mathf.Clamp01(_minColors[i] * (1f + _boost * ColorBoost));
			_engineTrails[i].startColor = new Color
				(mc + (1f - mc) * _color.r,
				 mc + (1f - mc) * _color.g,
				 mc + (1f - mc) * _color.b);
			_engineTrails[i].startSize = _startSizes[i] * (1f + _boost * SizeBoost);
			_engineTrails[i].startSpeed = _startSpeeds[i] * (1f + _boost * SpeedBoost);
			_engineTrails[i].startLifetime = _startLifetimes[i] * (1f + _boost * LifetimeBoost);
		}
	}

	public void Reset()
	{
        EngineTurnedOn = true;
		transform.localScale = Vector3.one;
	}

    /// <summary>
    /// Keeps only renderers on objects named "Locked" and deactivates the rest.
    /// GetComponentsInChildren skips inactive objects by default, so a later call will not find the
    /// deactivated ones.
    /// </summary>
    public void SwitchToLockedModel()
    {
        MeshRenderer[] renderers = gameObject.GetComponentsInChildren<MeshRenderer>();
        foreach (var r in renderers)
        {
            bool locked = (r.gameObject.name == "Locked");
            r.gameObject.active = locked;
            r.enabled = locked;
        }
    }

    public void Explode()
    {
        EngineTurnedOn = false;
        _explosion.Play();
        transform.localScale = Vector3.zero;
    }
}
