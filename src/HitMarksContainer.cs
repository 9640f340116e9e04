/*
 * Pops up score and miss markers from a fixed pool of child labels gathered in Awake. Hit, Miss
 * and BreakCombo claim a label and record its start time and position. UpdateLabels, which the
 * caller must run each frame on the same clock, animates alpha, scale and a rising offset, then
 * parks the label far above once both fades end.
 */
using UnityEngine;

public class HitMarksContainer : MonoBehaviour
{
	public float ScaleStartValue;
	public float ScalePeakValue = 2.5f;
	public float ScaleFinishValue = 1f;

	public float ScaleFadeIn = 0.1f;
	public float ScaleFadeOut = 0.25f;

	public float AlphaStartValue;
	public float AlphaPeakValue = 1f;
	public float AlphaFinishValue;

	public float AlphaFadeIn = 0.01f;
	public float AlphaFadeOut = 0.3f;

	public float PositionAnimTime = 0.3f;
	public float PositionAnimDistance = 100;

	UILabel[] _labels;
	float[] _startTimes;
	Vector3[] _positions;

	public void Miss(float time, Vector3 worldPosition, Camera camera)
	{
		Hit(time, string.Empty, Color.red, 0.0f, -camera.pixelHeight/8.0f);
	}

	public void BreakCombo(float time, Vector3 worldPosition, Camera camera)
	{
		Hit(time, string.Empty, Color.yellow, 0.0f, -camera.pixelHeight/8.0f);
	}

	public void Hit(float time, int score, Vector3 worldPosition, Camera camera)
	{
		Vector3 screenPoint = camera.WorldToScreenPoint(worldPosition);

		// Converts the point to offsets from the screen centre, with y flipped and shifted by 150.
		// A point at the centre of a 1080-pixel-high camera gives (0, -150).
		var x = screenPoint.x - camera.pixelWidth/2.0f; 
		var y = camera.pixelHeight/2.0f - screenPoint.y - 150;

		Hit(time, string.Format("{0}", score), Color.white, x, y);
	}


	private void Hit(float time, string text, Color color, float x, float y)
	{
		// Picks the label with the smallest start time. Idle labels hold -1, so they are taken
		// first; otherwise the oldest marker is reused.
		float minStartTime = 100000.0f;
		int index = -1;
		for(int i=0; i<_labels.Length; i++)
		{
			if(minStartTime > _startTimes[i])
			{
				minStartTime = _startTimes[i];
				index = i;
			}
		}

		if(index<0)
			return;

		_startTimes[index] = time;
		// Miss and BreakCombo pass empty text, so the label keeps its last text and only takes the
		// new color.
		if(text.Length > 0)
		{
			_labels[index].text = text;
		}
		_labels[index].color = color;
		_positions[index] = new Vector3(x, y, _labels[index].transform.position.z);
	}

	public void UpdateLabels(float time)
	{
		for(int i=0; i<_labels.Length; i++)
		{
			if(_startTimes[i] < 0)
				continue;

			float dt = time - _startTimes[i];

			float posT = dt / PositionAnimTime;

			float alpha = AlphaFinishValue;
			float scale = ScaleFinishValue;

			if(dt<AlphaFadeIn)
				alpha = Mathf.Lerp(AlphaStartValue, AlphaPeakValue, dt / AlphaFadeIn);
			else if(dt-AlphaFadeIn < AlphaFadeOut)
				alpha = Mathf.Lerp(AlphaPeakValue, AlphaFinishValue, (dt - AlphaFadeIn) / AlphaFadeOut);
			
			if(dt<ScaleFadeIn)
				scale = Mathf.Lerp(ScaleStartValue, ScalePeakValue, dt / ScaleFadeIn);
			else if(dt-ScaleFadeIn < ScaleFadeOut)
				scale = Mathf.Lerp(ScalePeakValue, ScaleFinishValue, (dt - ScaleFadeIn) / ScaleFadeOut);

			// With the defaults, the scale animation ends after 0.35 s and the alpha after 0.31 s.
			// On that last frame the label is already sent to the parked position.
			if(dt > ScaleFadeIn + ScaleFadeOut && dt > AlphaFadeIn + AlphaFadeOut)
			{
				_positions[i] = Vector3.up * 10000.0f;
				_startTimes[i] = -1.0f;
			}

			_labels[i].alpha = alpha;
			_labels[i].transform.localScale = Vector3.one * scale * 48.0f;
			// The rise eases in quadratically: with 0.3 s and 100 units, the label is 25 units
			// above its start at 0.15 s.
			_labels[i].transform.localPosition = _positions[i] + Vector3.up * posT * posT * PositionAnimDistance;
		}
	}

	void Awake()
	{
		_labels = GetComponentsInChildren<UILabel>();
		_startTimes = new float[_labels.Length];
		_positions = new Vector3[_labels.Length];
		for(int i=0; i<_positions.Length; i++)
		{
			_positions[i] = Vector3.up * 10000.0f;
			_labels[i].transform.localPosition = _positions[i];
			_startTimes[i] = -1.0f;
		}
	}
}
