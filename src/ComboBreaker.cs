/*
 * Drives a track item that spins and blinks while in play and plays a short fly-to-ship animation
 * when hit. Start caches the renderers' materials and picks random rotation axes and speeds. Hit
 * only raises a flag; the next UpdateItem call records the hit time and position and then animates
 * a detachable part toward the ship while scaling it up and back down to zero. Reset returns that
 * part to its local origin and clears the hit time so the item can be reused.
 */
using System.Linq;
using UnityEngine;
using Ui;

public class ComboBreaker : TrackItem
{
    #region Configurable fields

    // Materials.
    private Material[] _materials;

    public float MinRandomSpeed = 30;
    public float MaxRandomSpeed = 180;

    // Hit settngs.
    public float HitPositionTime = 0.3f;
    public float FastForward = 1.15f;
    public float ScalePeakValue = 1f;
    public float ScaleFadeInTime = 0.2f;
    public float ScaleFadeOutTime = 0.2f;

    // Rotation.
    public float BlinkSpeed = 1f;
    public Transform RotationTarget1;
    public Vector3 Rotation1Axis;
    public float Rotation1Speed;

    public Transform RotationTarget2;
    public Vector3 Rotation2Axis;
    public float Rotation2Speed;

    public Transform DetachablePart;

    #endregion
    
    #region Hit/miss handling
	
	private bool _playingDestroyAnim;
    private Vector3 _destroyPosition;
	private float _hitTime;

    /// <summary>
    /// Uses the combo-breaker weight only for the 'x' key and a neutral weight of 1 otherwise.
    /// </summary>
    public override float GetWeight(Difficulty difficulty, char key, float baseColor, float comboBreakersWeight) {
        return key == 'x' ? comboBreakersWeight : 1f;
    }

	private void Start() {
		// Reading Renderer.material gives each renderer its own material instance, so the per-item
		// tinting below does not change the shared material.
		_materials = GetComponentsInChildren<Renderer>().Select(r => r.material).ToArray();

        Rotation1Axis = Random.onUnitSphere;
        // Picks a speed uniformly between the minimum and maximum, in degrees per second. For
        // example, a random value of 0.5 with the defaults gives 105.
        Rotation1Speed = Random.value * (MaxRandomSpeed - MinRandomSpeed) + MinRandomSpeed;

        Rotation2Axis = Random.onUnitSphere;
        Rotation2Speed = Random.value * (MaxRandomSpeed - MinRandomSpeed) + MinRandomSpeed;
    }

    protected override void Reset() {
		_playingDestroyAnim = false;
        DetachablePart.transform.localPosition = Vector3.zero;
        // A hit time of zero is the sentinel that tells UpdateItem to capture the start time and
        // position on the first animated frame.
        _hitTime = 0f;
	}
	
    protected override void Hit() {
		_playingDestroyAnim = true;
	}

    protected override void Miss() { }

    #endregion
	
	#region Drawing
	
	protected override void UpdateItem(float time, Vector3 shipPosition, Vector3 offset) {	
		// Adjust destroy animation.
		float a = 0;
		if (_playingDestroyAnim && DetachablePart != null) {
			// Compute time.
			if (_hitTime < 0.001f) {
                _destroyPosition = DetachablePart.position;
				_hitTime = time;
			}

		    // This drift factor starts at 1 and eases to 0 after 0.5 s, following 1 - s². At 0.25
		    // s, s is 0.5 and the factor is 0.75, so the start point keeps moving with the track
		    // offset and slows down.
		    var fastForwardStage = Mathf.Clamp01((time - _hitTime) * 2);
		    fastForwardStage = 1 - (fastForwardStage * fastForwardStage);
		    _destroyPosition += offset * fastForwardStage * FastForward;

            float localTime = time - _hitTime;
			// Squaring gives an ease-in slide. With HitPositionTime 0.3, at 0.15 s the part is 25%
			// of the way to the ship and it arrives at 0.3 s.
			float slideStage = localTime / HitPositionTime;
			slideStage =  Mathf.Clamp01(slideStage * slideStage);

            // Slide to track position.
            DetachablePart.position = Vector3.Lerp(_destroyPosition, shipPosition, slideStage);
			
			// Change alpha.
            float scale = 0f;
			// Alpha rises 0→1 and scale goes 1→peak during the fade-in, then alpha falls 1→0 and
			// scale goes peak→0 during the fade-out. After both, scale and alpha stay at 0, which
			// hides the part.
			if (localTime < ScaleFadeInTime) {
				a = localTime / ScaleFadeInTime;
				
				// Scale.
                scale = Mathf.Lerp(1f, ScalePeakValue, localTime / ScaleFadeInTime);
			} else if (localTime < ScaleFadeInTime + ScaleFadeOutTime) {
				a = 1 - (localTime - ScaleFadeInTime) / ScaleFadeOutTime;

				// Scale.
                scale = Mathf.Lerp(ScalePeakValue, 0, (localTime - ScaleFadeInTime) / ScaleFadeOutTime);
			}

            DetachablePart.localScale = Vector3.one * scale;
		}
		
		// Blink.
		int i = 0;
		foreach(Material m in _materials) {
			// Compute color.
			float p = Time.time * BlinkSpeed;
			// Keeps only the fractional part, so the sine completes one white-to-track-colour
			// cycle every 1/BlinkSpeed seconds of real time.
			p -= (int)p;
			Color c = Color.Lerp(Color.white, _track.TrackColor, (Mathf.Sin(2 * Mathf.PI * p) + 1) / 2);
			
			// The first material is a solid colour pushed 70% toward white, or up to 90% as the
			// hit alpha rises. Every other material is tinted through _TintColor with alpha from
			// 0.8 to 1.
			if (i == 0) {
				m.color = Color.Lerp(c, Color.white, Mathf.Lerp(0.7f, 0.9f, a));
				i++;
			} else {
                c = Color.Lerp(c, Color.black, 0f);
                c.a = Mathf.Lerp(0.8f, 1f, a);

				m.SetColor("_TintColor", c);
			}
		}

        // The angle is computed from absolute time rather than accumulated, so the rotation
        // depends only on the current time.
        RotationTarget1.localRotation = Quaternion.AngleAxis(time * Rotation1Speed, Rotation1Axis);
        RotationTarget2.localRotation = Quaternion.AngleAxis(time * Rotation2Speed, Rotation2Axis);
    }
	
	#endregion
}
