/*
 * Scales the object uniformly by its distance from the main camera, blending from StartSize to
 * FinishSize between FadeStart and FadeFinish.
 */
using UnityEngine;

public class DistanceBasedSizeAdjust : MonoBehaviour
{
	
	public float FadeStart;
	public float FadeFinish;
	public float StartSize;
	public float FinishSize;
	private Camera _camera;
	private Vector3 _scale;
	
	// Use this for initialization
	void Start ()
	{
		_camera = Camera.main;
	}
	
	// Update is called once per frame
	void Update ()
	{
		var d = Vector3.Distance(_camera.transform.position, transform.position);
		var f = 0.0f;
		if (d > FadeFinish)
        {
            f = 1;
        }
        else if (d > FadeStart && FadeFinish > FadeStart + 0.001f)
        {
            // Cosine ease: halfway through the range gives f = 0.5. The guard avoids dividing by a
            // near-zero range, in which case f stays 0 until FadeFinish is passed.
            f = (1f - Mathf.Cos(Mathf.PI * (d - FadeStart) / (FadeFinish - FadeStart))) / 2f;
        }
		_scale.x = StartSize + (FinishSize - StartSize) * f;
		_scale.y = _scale.x;
		_scale.z = _scale.x;
		transform.localScale = _scale;
		
	}
}
