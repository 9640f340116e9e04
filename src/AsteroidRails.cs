/*
 * Recycles each child object as an asteroid pack that moves along local -z toward the origin. Once
 * a pack passes OffscreenDistance it waits until it is relaunched with a random start distance,
 * speed, roll angle and target scale, and then grows from zero scale. Relaunches happen only while
 * Enabled is set and the share of active packs is below Intensity. Paused stops all movement.
 */
using UnityEngine;

public class AsteroidRails : MonoBehaviour,	IEnablabe, IIntensitySensitive, IPausable 
{
	
	public float MinStartDistance = 100f;
	public float MaxStartDistance = 200f;
	public float MinSpeed = 50f;
	public float MaxSpeed = 250f;
	public float MinScale = 1f;
	public float MaxScale = 5f;
	public float OffscreenDistance = -10f;
	public float FadeInSpeed = 2f;
	private GameObject[] _packs;
	private float[] _speeds;
	private Vector3[] _positions;
	private float[] _scales;
	private int _activePacks;

	public bool Enabled { get; set; }

	public bool Paused { get; set; }
	
    public float Intensity { get; set; }
	
	// Use this for initialization
	void Awake () 
    {
		_packs =  new GameObject[transform.childCount];
		_speeds =  new float[transform.childCount];
		_positions =  new Vector3[transform.childCount];
		_scales =  new float[transform.childCount];
		for (var i = 0; i < transform.childCount; i++)
		{
			_packs[i] = transform.GetChild(i).gameObject;
			// Packs are parked 10 units past OffscreenDistance (-20 with the defaults), so the
			// first Update treats them as offscreen and ready to launch.
			_positions[i] = new Vector3(0, 0, OffscreenDistance - 10f);
			_packs[i].transform.localPosition = _positions[i];
		}
	}

    // Update is called once per frame
    void Update () 
    {
	    if (Paused) {return;}
		for (var i = 0; i < _packs.Length; i++)
		{
			if (_packs[i].transform.localPosition.z < OffscreenDistance)
			{
				// _activePacks goes up inside the loop, so one frame can launch several packs
				// until the ratio is reached. With 10 packs and Intensity 0.5, launches stop at 5
				// active packs.
				if (Enabled && _activePacks / (float)_packs.Length < Intensity) 
				{
					_speeds[i] = MinSpeed + Random.value * (MaxSpeed - MinSpeed);
					_positions[i].z = MinStartDistance + Random.value * (MaxStartDistance - MinStartDistance);
					_packs[i].transform.localPosition = _positions[i];
					
					_packs[i].transform.localEulerAngles = new Vector3(0, 0, Random.value * 360);
					_packs[i].transform.localScale = Vector3.zero;
					_scales[i] = MinScale + Random.value * (MaxScale - MinScale);
					_activePacks++;
				}
			}
			else 
			{
				_positions[i].z -= _speeds[i] * Time.deltaTime;
				_packs[i].transform.localPosition = _positions[i];
				// A pack counts as retired on the frame it crosses the line. On the next frame it
				// takes the relaunch branch.
				if (_positions[i].z < OffscreenDistance) { _activePacks--; }
				var s = _packs[i].transform.localScale.x;
				if (s < _scales[i])
				{
					// Scale grows by FadeInSpeed per second up to the target. A target of 3 at
					// speed 2 takes 1.5 seconds.
					s = Mathf.Min(_scales[i], s + FadeInSpeed * Time.deltaTime);
					_packs[i].transform.localScale = Vector3.one * s;
				}
			}
		}
		// Keeps the forward direction but resets roll so local up leans toward world up.
		transform.LookAt(transform.position + transform.forward, Vector3.up);
	}

}
