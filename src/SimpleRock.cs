/*
 * A track obstacle that spins while intact and, once hit, hides its main model, plays its particle
 * systems and pushes its detachable part along the frame offset. Reset restores the visible, unhit
 * state.
 */
using UnityEngine;
using Ui;
using Random = UnityEngine.Random;

public class SimpleRock : TrackItem
{
	public Vector3 RotationAxis;
	public float RotationSpeed;
	public bool RandomRotation = true;
	
	public float MinRandomSpeed = 30;
	public float MaxRandomSpeed = 180;

	public Transform DetachablePart;
	public Renderer MainModel;
	public ParticleSystem[] Particles;
	
	bool _playingDestroyAnim;
	float _hitTime;

	public float WeightMul;
	public float WeightAdd;

    /// <summary>
    /// The weight is baseColor * WeightMul + WeightAdd clamped to 0..1, then cut to a tenth below
    /// Normal difficulty. For example, baseColor 0.5, WeightMul 2 and WeightAdd -0.2 give 0.8, or
    /// 0.08 on a lower difficulty.
    /// </summary>
    public override float GetWeight(Difficulty difficulty, char key, float baseColor, float comboBreakersWeight)
	{
		return Mathf.Clamp01(baseColor * WeightMul + WeightAdd) * (difficulty >= Difficulty.Normal ? 1 : 0.1f);
	}

	void Awake()
	{
		if (RandomRotation)
		{
			RotationAxis = Random.onUnitSphere;
			// Gives a speed between MinRandomSpeed and MaxRandomSpeed, 30..180 by default.
			RotationSpeed = Random.value * (MaxRandomSpeed - MinRandomSpeed) + MinRandomSpeed;
		}
	}
	#region Inherited
	
	protected override void Reset()
	{
		MainModel.enabled = true;
		_playingDestroyAnim = false;
		if (DetachablePart != null)
		{
			DetachablePart.transform.localPosition = Vector3.zero;
		}
		// Zero marks "hit time not yet latched" for UpdateItem.
		_hitTime = 0f;
	}

	protected override void Hit()
	{
		_playingDestroyAnim = true;
		MainModel.enabled = false;
		foreach (var particle in Particles)
		{
			particle.Play();
		}
	}

	protected override void Miss()
	{

	}

	protected override void UpdateItem(float time, Vector3 shipPosition, Vector3 offset)
	{
		if (MainModel.enabled)
		{
			// The angle comes from absolute time rather than an accumulated one. Spinning stops
			// once Hit disables the model.
			var a = time * RotationSpeed;
			transform.localRotation = Quaternion.AngleAxis(a, RotationAxis);
		}

		if (_playingDestroyAnim && DetachablePart != null)
		{
			// The first update after a hit stores the hit time. A hit at a time below 0.001 is
			// latched again on every frame.
			if (_hitTime < 0.001f)
			{
				_hitTime = time;
			}
			// f falls from 1 to 0 over 0.5 time units. At 0.25 elapsed, f = 1 - 0.5² = 0.75, so
			// the part moves offset * 0.825 that frame.
			var f = Mathf.Clamp01((time - _hitTime) * 2);
			f = 1 - f * f;
			DetachablePart.position += offset * f * 1.1f;
		}
	}
	
	#endregion
}
