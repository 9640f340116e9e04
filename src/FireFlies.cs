/*
 * Simulates a swarm with one firefly per renderer sprite slot, all drawn toward AttractorPosition.
 * Start allocates the arrays, so it must run before Clear or UpdateSprites. Each UpdateSprites
 * call respawns disabled flies near the attractor, steers every fly, and hands the positions to
 * the renderer. Clear disables all flies so that the next update respawns them.
 */
using UnityEngine;

public class FireFlies : MonoBehaviour
{
	
	public LanesRenderer ParticlesRenderer;
	public float LookupTime = 0.1f;
	public float SpawnRange = 2f;
	public float Size = 0.5f;
	public float SizeBoostPower = 0.2f;
	public float AttractionForce = 1f;
	public float MaxVelocity = 1f;
	public float CatchUpDistance = 10f;
	public float MaxCatchUpVelocity = 100f;
	public Vector3 AttractorPosition;
	public float AttractorTime;
	private FireFly[] _fireFlies;
	private Vector3[] _positions;
	private Material _material;
	private float _sizeBoost;
	
	
	private void Awake()
	{
		_material = renderer.sharedMaterial;
	}
	
	/// <summary>
	/// The boost enlarges sprites by a factor of 1 + boost * SizeBoostPower, starting at the next
	/// UpdateSprites.
	/// </summary>
	public void SetColor(Color c, float boost)
	{
		_material.SetColor("_TintColor", c);
		_sizeBoost = boost;
	}
	
	// Use this for initialization
	void Start()
	{
		_fireFlies = new FireFly[ParticlesRenderer.MaxSprites];
		_positions = new Vector3[ParticlesRenderer.MaxSprites];
	}
	
	public void Clear()
	{
		for (var i = 0; i < _fireFlies.Length; i++)
		{
			_fireFlies[i].Enabled = false;
		}
		AttractorPosition = Vector3.zero;
		AttractorTime = -0.001f;
		
		ParticlesRenderer.Clear();
	}

	public void UpdateSprites(float dt)
	{
		// Near-zero steps leave the sprites unchanged.
		if (dt < 0.0001f)
		{
			return;
		}
		var c = 0;
		for (var i = 0; i < _fireFlies.Length; i++)
		{
			if (!_fireFlies[i].Enabled)
			{
				_fireFlies[i].Position = AttractorPosition + Random.insideUnitSphere * SpawnRange;
				_fireFlies[i].Velocity = Vector3.zero;
				_fireFlies[i].Enabled = true;
			}
			
			var v = AttractorPosition + Random.insideUnitSphere*2f - _fireFlies[i].Position;
			if (v.magnitude > CatchUpDistance)
			{
				// A fly far from the jittered target jumps toward it by at most half the gap. The
				// cap grows with slot index: slot 10 may move twice as far as slot 0.
				_fireFlies[i].Position += v.normalized * Mathf.Min(v.magnitude/2f, MaxCatchUpVelocity*dt*(10+i)/10f);
			}
			
			v = AttractorPosition - _fireFlies[i].Position;
			if (v.magnitude > 0.001f)
			{
				var f = v.normalized * AttractionForce;
				_fireFlies[i].Velocity += f * dt;
				if (_fireFlies[i].Velocity.magnitude > MaxVelocity)
				{
					_fireFlies[i].Velocity = _fireFlies[i].Velocity.normalized * MaxVelocity;
				}
			}
			_fireFlies[i].Position += _fireFlies[i].Velocity * dt;
			// All flies are enabled at this point, so c ends equal to the array length.
			_positions[c] = _fireFlies[i].Position;
			c++;
		}
		
		ParticlesRenderer.Clear();
		ParticlesRenderer.UpdateMesh(Size  * (1+_sizeBoost*SizeBoostPower), _positions, null, c, 0, c, 1);
	}
	
}
