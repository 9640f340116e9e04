/*
 * Plays the win-screen reveal. Once the screen fader shows, it steps through timed phases that
 * boost the result, then the stars, then the energy, each with an optional sound, while the result
 * counts up toward the bound value. Times use realtimeSinceStartup, so the sequence runs even when
 * game time is scaled. It rearms only after reaching Visible and then seeing a fade end hidden.
 */
using Ui;
using UnityEngine;

public class WinAnimation : NguiNumericBinding
{
    private enum Phase
    {
        Invisible,
        WaitingForResult,
        WaitingForStars,
        WaitingForEnergy,
        Visible
    }

    private Phase _phase;
    private float _zeroTime;
    private float _resultFadeInStart;

    public ScreenFaderBinding screenFader;
    public AudioSource audioSource;
	
    public float resultFadeInTime;

    public UILabel resultValue;
    public float resultFadeInDuration;
    public string resultFormat;
    public ScaleBoosterComponent resultScaleBoost;
    public AudioClip resultSound;

    public float starsFadeInTime;
    public NguiVisibilityBinding starsVisibility;
    public ScaleBoosterComponent starsScaleBoost;
    public AudioClip starsSound;
	
    public float energyFadeInTime;
    public NguiVisibilityBinding energyVisibility;
    public ScaleBoosterComponent energyScaleBoost;
    public AudioClip energySound;

    private float _targetValue;
    private bool _screenVisible;

    protected override void ApplyNewValue(double val)
    {
		// The bound value is held between 0 and 100 and read every frame by the count-up, so a
		// late change retargets it.
		_targetValue = Mathf.Clamp((float)val, 0f, 100f);
    }

    public override void Start()
    {
        base.Start();

        screenFader.OnFadeFinish += delegate(bool visible)
        {
            _screenVisible = visible;
        };
    }

    private void SetResult(float result)
    {
        resultValue.text = string.Format(resultFormat, result);
    }

    private void Update()
    {
        if (_phase == Phase.Invisible && screenFader.Visible)
        {
            _zeroTime = Time.realtimeSinceStartup;
            _phase = Phase.WaitingForResult;

            this.SetResult(0f);
            this.starsVisibility.SetSelfVisible(false);
            this.energyVisibility.SetSelfVisible(false);
        }
		
        // These phase checks run in order within one frame, and each offset counts from _zeroTime.
        // With fade-in times ordered result, stars, energy, a long frame can advance several
        // phases at once.
        if (_phase == Phase.WaitingForResult && Time.realtimeSinceStartup > _zeroTime + resultFadeInTime)
        {
            _resultFadeInStart = Time.realtimeSinceStartup;
            if (this.audioSource != null && this.resultSound != null) 
            { 
                this.audioSource.PlayOneShot(this.resultSound);
            }

            resultScaleBoost.Boost();
            _phase = Phase.WaitingForStars;
        }
		
        if (_phase == Phase.WaitingForStars && Time.realtimeSinceStartup > _zeroTime + starsFadeInTime)
        {
            if (this.audioSource != null && this.starsSound != null) 
            { 
                this.audioSource.PlayOneShot(this.starsSound);
            }

            starsVisibility.SetSelfVisible(true);
            starsScaleBoost.Boost();
            _phase = Phase.WaitingForEnergy;
        }
		
        if (_phase == Phase.WaitingForEnergy && Time.realtimeSinceStartup > _zeroTime + energyFadeInTime)
        {
            if (this.audioSource != null && this.energySound != null) 
            { 
                this.audioSource.PlayOneShot(this.energySound);
            }

            energyVisibility.SetSelfVisible(true);
            energyScaleBoost.Boost();
            _phase = Phase.Visible;
        }
		
        // _screenVisible only changes on OnFadeFinish, so this reset waits for a fade to end
        // hidden.
        if (_phase == Phase.Visible && !_screenVisible)
        {
            _phase = Phase.Invisible;
        }
		
        if (_phase != Phase.Invisible && _phase != Phase.WaitingForResult)
        {
            // Square-root easing rises fast and then slows: a target of 80 with a 1 s duration
            // shows 40 after 0.25 s and 80 from 1 s on.
            float animT = (Time.realtimeSinceStartup - _resultFadeInStart) / resultFadeInDuration;
            SetResult(Mathf.Lerp(0f, _targetValue, Mathf.Clamp01(Mathf.Sqrt(animT))));
        }
    }
}
