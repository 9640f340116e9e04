/*
 * Track items are spawned lazily through placeholders. Each ItemPlaceholder holds a template and a
 * placement, instantiates its TrackItem on the first Update, moves it between a near and a distant
 * position, forwards the ship's time and position to it, and destroys it once the ship is far
 * enough past. Judging a pass goes through the placeholder, which tallies the score, and then
 * through TrackItem.Pass, which runs the subclass's Hit or Miss once and returns the action to
 * take.
 */
using Ui;
using UnityEngine;

public abstract class TrackItem : MonoBehaviour
{
	public string Key;
	public float TimeRange = 0.2f;
	public float LaneRange = 1.0f;
	private float _shipTime = 0f;
	private Vector3 _shipPosition = Vector3.zero;
	private float _time = 0f;
	protected Track _track = null;
	public ItemPassAction OnHit = ItemPassAction.Nothing;
	public ItemPassAction OnMiss = ItemPassAction.Nothing;

	public bool Passed = false;
	public bool Missed = false;
	public bool Collected = false;

	protected abstract void Reset();
	protected abstract void Hit();
	protected abstract void Miss();
	/// <summary>
	/// The time argument is ship time minus item time: it is negative while the item still lies
	/// ahead and positive after the ship has passed it.
	/// </summary>
	protected abstract void UpdateItem(float time, Vector3 shipPosition, Vector3 offset);

	public virtual float GetWeight(Ui.Difficulty difficulty, char key, float baseColor, float comboBreakersWeight)
	{
		return 1.0f;
	}

	public ItemPassAction Pass(bool hit)
	{
		// Any call after the first judgement returns Nothing, so the same item can't score or
		// penalize twice.
		if (Passed)
		{
			return ItemPassAction.Nothing;
		}

		Passed = true;
		if (hit)
		{
			Collected = true;
			Hit();
			return OnHit;
		}
		else
		{
			Missed = true;
			Miss();
			return OnMiss;
		}
	}

	/// <summary>
	/// Must run before the first Update, because Update reads _track. It also clears the pass flags
	/// so a fresh instance starts unjudged.
	/// </summary>
	public void Setup(float time, float lane, Track track, Vector3 position, Vector3 direction, Vector3 up)
	{
		_track = track;
		_time = time;

		transform.parent = _track.transform;
		transform.position = position;
		transform.LookAt(position + direction, up);
		

		Passed = false;
		Missed = false;
		Collected = false;
		Reset();
	}

	public void SetShipPosition(float shipTime, float shipLane, Vector3 shipPosition)
	{
		_shipTime = shipTime;
		_shipPosition = shipPosition;
	}

	private void Update()
	{
		UpdateItem(_shipTime - _time, _shipPosition, _track.Velocity);
	}
}

public class ItemPlaceholder
{
	private TrackItem _instance = null;
	private GameObject _template;

	public float Time;
	public float Lane;

	private Track _track;

	private Vector3 _position;
	private Vector3 _distantPosition;
	private Vector3 _direction;
	private Vector3 _up;

	public ItemPlaceholder(GameObject template, float time, float lane, Track track, Vector3 position, Vector3 distantPosition, Vector3 direction, Vector3 up)
	{
		_template = template;
		Time = time;
		Lane = lane;
		_track = track;
		_position = position;
		_distantPosition = distantPosition;
		_direction = direction;
		_up = up;
	}

	public int MaxResult {get; private set;}
	public int Result {get; private set;}

	/// <summary>
	/// TimeRange and LaneRange read 0 until the item has been instantiated.
	/// </summary>
	public float TimeRange
	{ 
		get
		{
			return _instance == null ? 0f : _instance.TimeRange;
		}
	}
	
	public float LaneRange
	{ 
		get
		{
			return _instance == null ? 0f : _instance.LaneRange;
		}
	}

	public ItemPassAction HitAction
	{
		get
		{
			return _instance == null ? ItemPassAction.Nothing : _instance.OnHit;
		}
	}

	public bool Passed
	{
		get
		{
			return _instance != null && _instance.Passed;
		}
	}

	/// <summary>
	/// Only regular items count. A RegularPickup scores 1 of 1 when hit, a RegularDamage scores 1
	/// of 1 when avoided, and other actions leave both at 0. Before instantiation nothing is
	/// counted and Nothing is returned.
	/// </summary>
	public ItemPassAction Pass(bool hit)
	{
		MaxResult = 0;
		Result = 0;
		if (_instance == null)
		{
			return ItemPassAction.Nothing;
		}

		if (_instance.OnHit == ItemPassAction.RegularPickup)
		{
			MaxResult++;
			Result += hit ? 1 : 0;
		}

		if (_instance.OnHit == ItemPassAction.RegularDamage)
		{
			MaxResult++;
			Result += hit ? 0 : 1;
		}

		return _instance.Pass(hit);
	}

	public bool IsFireFliesAttractor
	{
		get
		{
			return _template.GetComponent<SimpleToken>() != null;
		}
	}

	public Vector3 Position
	{
		get
		{
			return _position;
		}
	}

	public void Reset()
	{
		MaxResult = 0;
		Result = 0;
	}

	public void Clear()
	{
		if (_instance != null)
		{
			GameObject.Destroy(_instance.gameObject);
		}
	}

	//returns true if the item was destroyed
	public bool Update(float laneGrowth, float shipTime, float shipLane, Vector3 shipPosition, float minTime)
	{
		// laneGrowth 0 gives the near position, 1 the distant one and 0.5 the point halfway
		// between.
		Vector3 position = Vector3.Lerp(_position, _distantPosition, laneGrowth);
		if (_instance == null)
		{
			_instance = ((GameObject)GameObject.Instantiate(_template)).GetComponent<TrackItem>();
			_instance.Setup(Time, Lane, _track, position, _direction, _up);
		}
		else
		{
			_instance.transform.position = position;
		}

		_instance.SetShipPosition(shipTime, shipLane, shipPosition);

		// Example: Time 10, shipTime 10.6 and minTime -0.5 give 10 < 10.1, so the item is removed.
		// An instance is still created first on the call that removes it.
		if (Time < shipTime + minTime)
		{
			Clear();
			return true;
		}

		return false;
	}
}
