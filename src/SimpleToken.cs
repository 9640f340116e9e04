/*
 * A track item with two child transforms spinning on random axes and materials tinted from the
 * track colour. Once hit, its detachable part drifts with the frame offset while being pulled
 * toward the ship position. It also scales up to a peak and then down to zero. The same elapsed
 * time drives an alpha that brightens the main colour and raises the tint opacity.
 */
using UnityEngine;
using System.Linq;
using Object = UnityEngine.Object;

public class SimpleToken : TrackItem
{
	private Material[] _materials;

	public Transform RotationTarget1;
	public Vector3 Rotation1Axis;
	public float Rotation1Speed;
		
	public Transform RotationTarget2;
	public Vector3 Rotation2Axis;
	public float Rotation2Speed;
	
	public float MinRandomSpeed = 30;
	public float MaxRandomSpeed = 180;
	
	public float HitPositionTime = 0.3f;
	public float FastForward = 1.15f;
	
	public float ScalePeakValue = 1.0f;
	public float ScaleFadeInTime = 0.2f;
	public float ScaleFadeOutTime = 0.2f;

	public Transform DetachablePart;

	bool _playingDestroyAnim;
	Vector3 _destroyPosition;
	float _hitTime;

	private void Start()
	{
		// Reading Renderer.material gives each renderer its own material instance, so tinting here
		// does not touch shared assets. The first material in this array gets the main colour, and
		// every later one gets _TintColor.
		_materials = GetComponentsInChildren<Renderer>().Select(r => r.material).ToArray();

		// Unlike SimpleRock, both axes and speeds are always randomised here, overwriting any
		// inspector values.
		Rotation1Axis = Random.onUnitSphere;
		Rotation1Speed = Random.value * (MaxRandomSpeed - MinRandomSpeed) + MinRandomSpeed;

		Rotation2Axis = Random.onUnitSphere;
		Rotation2Speed = Random.value * (MaxRandomSpeed - MinRandomSpeed) + MinRandomSpeed;
	}

	#region Inherited
	
	protected override void Reset()
	{
		_playingDestroyAnim = false;
		if (DetachablePart != null)
			DetachablePart.transform.localPosition = Vector3.zero;
		_hitTime = 0f;
	}

	protected override void Hit()
	{
		_playingDestroyAnim = true;
	}

	protected override void Miss()
	{

	}

	protected override void UpdateItem(float time, Vector3 shipPosition, Vector3 offset)
	{
		// It stays 0 while not hit, so the colours use their low ends (0.8 whiteness, 0.2 tint
		// alpha).
		var alpha = 0f;
		if (_playingDestroyAnim && DetachablePart != null)
		{
			if (_hitTime < 0.001f)
			{
				// The drift start is captured once, then accumulated every frame with a push that
				// decays over 0.5 time units.
				_destroyPosition = DetachablePart.position;
				_hitTime = time;
			}
			var f = Mathf.Clamp01((time - _hitTime) * 2);
			f = 1 - f * f;
			_destroyPosition += offset * f * FastForward;
				
			var dt = time - _hitTime;
			var p = dt / HitPositionTime;
			// The pull toward the ship eases in quadratically and reaches it at HitPositionTime.
			// With 0.3, dt 0.15 gives p = 0.25.
			p = Mathf.Clamp01(p * p);
			DetachablePart.position = Vector3.Lerp(_destroyPosition, shipPosition, p);
				
			var s = 0f;
			// The part scales from 1 to ScalePeakValue during fade-in, then from the peak to 0
			// during fade-out, and stays at 0 afterwards. Alpha rises 0→1, then falls 1→0. With
			// the defaults, dt 0.3 gives alpha 0.5 and scale 0.5.
			if (dt < ScaleFadeInTime)
			{
				alpha = dt / ScaleFadeInTime;
				s = Mathf.Lerp(1, ScalePeakValue, dt / ScaleFadeInTime);
			}
			else if (dt < ScaleFadeInTime + ScaleFadeOutTime)
			{
				alpha = 1 - (dt - ScaleFadeInTime) / ScaleFadeOutTime;
				s = Mathf.Lerp(ScalePeakValue, 0, (dt - ScaleFadeInTime) / ScaleFadeOutTime);
			}
			DetachablePart.localScale = Vector3.one * s;
		}
			
		var first = true;
		foreach (var material in _materials)
		{
			if (first)
			{
				material.color = Color.Lerp(_track.TrackColor, Color.white, Mathf.Lerp(0.8f, 1, alpha));
				first = false;
			}
			else
			{
				var tintColor = _track.TrackColor;
				tintColor.a = Mathf.Lerp(0.2f, 0.5f, alpha);
				material.SetColor("_TintColor", tintColor);
			}
		}

		RotationTarget1.localRotation = Quaternion.AngleAxis(time * Rotation1Speed, Rotation1Axis);
		RotationTarget2.localRotation = Quaternion.AngleAxis(time * Rotation2Speed, Rotation2Axis);
	}

	#endregion
}
