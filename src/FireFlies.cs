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
	private FireFly[] _fireFiles;
	private Vector3[] _positions;
	private Material _material;
	private float _sizeBoost;
	
	
	private void Awake()
	{
		_material = renderer.sharedMaterial;
	}
	
	public void SetColor(Color c, float boost)
	{
		_material.SetColor("_TintColor", c);
		_sizeBoost = boost;
	}
	
	// Use this for initialization
	void Start()
	{
		_fireFiles = new FireFly[ParticlesRenderer.MaxSprites];
		_positions = new Vector3[ParticlesRenderer.MaxSprites];
	}
	
	public void Clear()
	{
		for (var i = 0; i < _fireFiles.Length; i++)
		{
			_fireFiles[i].Enabled = false;
		}
		AttractorPosition = Vector3.zero;
		AttractorTime = -0.001f;
		
		ParticlesRenderer.Clear();
	}

	public void UpdateSprites(float dt)
	{
		if (dt < 0.0001f)
		{
			return;
		}
		var c = 0;
		for (var i = 0; i < _fireFiles.Length; i++)
		{
			if (!_fireFiles[i].Enabled)
			{
				_fireFiles[i].Position = AttractorPosition + Random.insideUnitSphere * SpawnRange;
				_fireFiles[i].Velocity = Vector3.zero;
				_fireFiles[i].Enabled = true;
			}
			
			var v = AttractorPosition + Random.insideUnitSphere*2f - _fireFiles[i].Position;
			if (v.magnitude > CatchUpDistance)
			{
				_fireFiles[i].Position += v.normalized * Mathf.Min(v.magnitude/2f, MaxCatchUpVelocity*dt*(10+i)/10f);
			}
			
			v = AttractorPosition - _fireFiles[i].Position;
			if (v.magnitude > 0.001f)
			{
				var f = v.normalized * AttractionForce;
				_fireFiles[i].Velocity += f * dt;
				if (_fireFiles[i].Velocity.magnitude > MaxVelocity)
				{
					_fireFiles[i].Velocity = _fireFiles[i].Velocity.normalized * MaxVelocity;
				}
			}
			_fireFiles[i].Position += _fireFiles[i].Velocity * dt;
			_positions[c] = _fireFiles[i].Position;
			c++;
		}
		
		ParticlesRenderer.Clear();
		ParticlesRenderer.UpdateMesh(Size  * (1+_sizeBoost*SizeBoostPower), _positions, null, c, 0, c, 1);
	}
	
}
