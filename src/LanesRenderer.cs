/*
 * Draws many small camera-facing quads as one mesh. The mesh is a fixed pool of MaxSprites quads
 * whose vertex positions and colors UpdateMesh rewrites from arrays passed in by the caller. Awake
 * finds the MeshFilter and Start allocates and uploads the buffers, so Clear and UpdateMesh only
 * work after Start has run. Reset copies a difficulty's parameter set into the public tuning
 * fields, and LaneWidth gives an eased width that grows with time.
 */
using UnityEngine;

public class LanesRenderer : MonoBehaviour
{
	public LanesRendererParams BeginnerParams;
	public LanesRendererParams NormalParams;
	public LanesRendererParams HardcoreParams;
    public LanesRendererParams InsaneParams;

    /// <summary>
    /// Picks the parameter set for the difficulty; a value outside the four listed cases leaves
    /// every field unchanged.
    /// </summary>
    public void Reset(Ui.Difficulty difficulty)
	{
		switch (difficulty) {
			case Ui.Difficulty.Beginner: Reset(BeginnerParams); break;
			case Ui.Difficulty.Normal: Reset(NormalParams); break;
			case Ui.Difficulty.Hardcore: Reset(HardcoreParams); break;
            case Ui.Difficulty.Insane: Reset(InsaneParams); break;
		}
	}

	/// <summary>
	/// Copies only these four values; all other tuning fields keep whatever they held before.
	/// </summary>
	private void Reset(LanesRendererParams p)
	{
		TimeStep = p.TimeStep;
		LanesJumpOffset = p.LanesJumpOffset;
		LanesJumpHeight = p.LanesJumpHeight;
		ShipJumpHeight = p.ShipJumpHeight;
	}

	public float NearTimePlane = -0.05f;

	public float FarTimePlane = 0.3f;

	public float TrailFadeIn = 0.05f;

	public float TrailFadeOut = 0.15f;
	
	public float TimeStep = 0.1f;
	
	public float BaseLaneWidth = 2f;
	
	public float DistantLaneWidth = 10f;

	public float LaneGrowStart = 1f;
	
	/// <summary>
	/// Returns an easing factor in [0, 1): zero before LaneGrowStart, a cosine ease-in up to x =
	/// 0.5, then (2 - 0.5/x)/2, which meets the first piece at 0.5 and approaches 1 without
	/// reaching it. With the defaults LaneGrowStart 1 and LaneGrowthRefDuration 2, t = 2 gives x =
	/// 0.5 and a factor of 0.5, while t = 5 gives x = 2 and 0.875.
	/// </summary>
	public float LaneWidthGrowth(float t)
	{
		if (t < LaneGrowStart)
			return 0.0f;
		var x = (t - LaneGrowStart) / LaneGrowthRefDuration;
		return (x < 0.5f
		        ? (1.0f - Mathf.Cos(x * Mathf.PI)) / 2f
		        : (2.0f - 0.5f / x) / 2.0f);
	}

	public float LaneGrowthRefDuration = 2f;

	/// <summary>
	/// Interpolates from BaseLaneWidth toward DistantLaneWidth by the growth factor; with the
	/// defaults, t = 5 gives 2 + 8 * 0.875 = 9.
	/// </summary>
	public float LaneWidth(float t)
	{
		if (t < LaneGrowStart)
			return BaseLaneWidth;
		return Mathf.Lerp(BaseLaneWidth, DistantLaneWidth, LaneWidthGrowth(t));
	}

	public float TrailSize = 0.2f;

	public float LanesJumpOffset = 0.5f;

	public float LanesJumpHeight = 0.5f;
	
	public float ShipJumpOffset;
	
	public float ShipJumpHeight = 0.5f;

	public float CameraJumpOffset;

	public float CameraJumpHeight = 0.5f;

	public float ColorWaveHitOffset;
	
	public float ColorSpeed = 1f;
	
	public float BeforeColorSize = 0.1f;
	
	public float AfterColorSize = 0.3f;
	
	public float ColorAlpha = 0.5f;

	public Color DefaultColor = Color.white;
	
	private Vector3[] _vertexList;

	private Vector2[] _uvList;

	private Color[] _colorsList;
	
	private int[] _faceList;
	
	private MeshFilter _meshFilter;

    private Vector3 _up;
	
	private Vector3 _right;
	
	/// <summary>
	/// Read only in Start to size the buffers; changing it afterward does not resize the mesh.
	/// </summary>
	public int MaxSprites = 500;

	/// <summary>
	/// Must be set before UpdateMesh, which takes the quad axes from this camera's transform.
	/// </summary>
	public Camera Camera;

    private void Awake()
    {
		_meshFilter = GetComponent<MeshFilter>();
    }

    /// <summary>
    /// Quad i owns vertices 4i to 4i+3 and indices 6i to 6i+5. Vertices start at the origin, so
    /// every quad stays invisible until UpdateMesh places it.
    /// </summary>
    private void Start()
    {
		_vertexList = new Vector3[MaxSprites * 4];
		_uvList	= new Vector2[MaxSprites * 4];
		_colorsList	= new Color[MaxSprites * 4];
		_faceList = new int[MaxSprites * 6];

		for (int i = 0; i < MaxSprites; i++)
		{
			_uvList[i * 4 + 0] = new Vector2(0, 0);
			_uvList[i * 4 + 1] = new Vector2(0, 1);
			_uvList[i * 4 + 2] = new Vector2(1, 1);
			_uvList[i * 4 + 3] = new Vector2(1, 0);
			
			_colorsList[i * 4 + 0] = Color.white;
			_colorsList[i * 4 + 1] = Color.white;
			_colorsList[i * 4 + 2] = Color.white;
			_colorsList[i * 4 + 3] = Color.white;
		}

		// Two triangles per quad, (0,1,2) and (0,2,3), cover the four corners in order.
		for (int i = 0; i < MaxSprites; i ++)
		{
			_faceList[i * 6 + 0] = i * 4 + 0;
			_faceList[i * 6 + 1] = i * 4 + 1;
			_faceList[i * 6 + 2] = i * 4 + 2;
			_faceList[i * 6 + 3] = i * 4 + 0;
			_faceList[i * 6 + 4] = i * 4 + 2;
			_faceList[i * 6 + 5] = i * 4 + 3;
		}

		Mesh mesh = new Mesh();
		// Vertices are assigned before triangles because the index list refers to them.
		mesh.vertices = _vertexList;
		mesh.uv = _uvList;
		mesh.colors = _colorsList;
		mesh.triangles = _faceList;
		// A very large fixed bounding box keeps the mesh from being culled when its quads move far
		// from the object.
		mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 500000);
		
		_meshFilter.mesh = mesh;
    }

    /// <summary>
    /// Collapses every quad to a zero-size point at the origin, hiding it while leaving colors as
    /// they are.
    /// </summary>
    public void Clear()
    {
		for (int i = 0; i < _vertexList.Length; i++)
		{
			_vertexList[i] = Vector3.zero;
		}
		_meshFilter.mesh.vertices = _vertexList;
    }

    /// <summary>
    /// Only quads in the updated range are repositioned, and that range may wrap past the end of
    /// the pool. Indices must stay below MaxSprites and within positions. When colors are given,
    /// they are rewritten for the first min(spritesCount, MaxSprites) quads.
    /// </summary>
    public void UpdateMesh(float size, Vector3[] positions, Color[] colors, int spritesCount, int updatedPositionsRangeStart, int updatedPositionsRangeFinish, float opacity)
    {
        int updatedSpritesCount = Mathf.Min(spritesCount, MaxSprites);

		// Each quad is a diamond with corners at the position plus and minus the camera's up and
		// right axes scaled by size, so it always faces the camera.
		_right = Camera.transform.right.normalized * size;
		_up = Camera.transform.up.normalized * size;

		float cAlpha = ColorAlpha * opacity;

		// A normal range covers start up to, but not including, finish.
		if (updatedPositionsRangeStart < updatedPositionsRangeFinish) {
			for (int i = updatedPositionsRangeStart; i < updatedPositionsRangeFinish; i++)
			{
				_vertexList[i * 4 + 0].x = positions[i].x + _up.x;
				_vertexList[i * 4 + 0].y = positions[i].y + _up.y;
				_vertexList[i * 4 + 0].z = positions[i].z + _up.z;
            
				_vertexList[i * 4 + 1].x = positions[i].x + _right.x;
				_vertexList[i * 4 + 1].y = positions[i].y + _right.y;
				_vertexList[i * 4 + 1].z = positions[i].z + _right.z;
            
				_vertexList[i * 4 + 2].x = positions[i].x - _up.x;
				_vertexList[i * 4 + 2].y = positions[i].y - _up.y;
				_vertexList[i * 4 + 2].z = positions[i].z - _up.z;
            
				_vertexList[i * 4 + 3].x = positions[i].x - _right.x;
				_vertexList[i * 4 + 3].y = positions[i].y - _right.y;
				_vertexList[i * 4 + 3].z = positions[i].z - _right.z;
			}
		}
		else {
		    // A start at or after finish means the range wraps: quads from start to the sprite
		    // count are updated, then quads from 0 to finish. With 500 sprites, start 480 and
		    // finish 20, quads 480 to 499 and 0 to 19 move; a start equal to finish updates every
		    // quad.
		    for (int i = updatedPositionsRangeStart; i < updatedSpritesCount; i++) {
				_vertexList[i * 4 + 0].x = positions[i].x + _up.x;
				_vertexList[i * 4 + 0].y = positions[i].y + _up.y;
				_vertexList[i * 4 + 0].z = positions[i].z + _up.z;

				_vertexList[i * 4 + 1].x = positions[i].x + _right.x;
				_vertexList[i * 4 + 1].y = positions[i].y + _right.y;
				_vertexList[i * 4 + 1].z = positions[i].z + _right.z;

				_vertexList[i * 4 + 2].x = positions[i].x - _up.x;
				_vertexList[i * 4 + 2].y = positions[i].y - _up.y;
				_vertexList[i * 4 + 2].z = positions[i].z - _up.z;

				_vertexList[i * 4 + 3].x = positions[i].x - _right.x;
				_vertexList[i * 4 + 3].y = positions[i].y - _right.y;
				_vertexList[i * 4 + 3].z = positions[i].z - _right.z;
		    }
			for (int i = 0; i < updatedPositionsRangeFinish; i++) {
				_vertexList[i * 4 + 0].x = positions[i].x + _up.x;
				_vertexList[i * 4 + 0].y = positions[i].y + _up.y;
				_vertexList[i * 4 + 0].z = positions[i].z + _up.z;

				_vertexList[i * 4 + 1].x = positions[i].x + _right.x;
				_vertexList[i * 4 + 1].y = positions[i].y + _right.y;
				_vertexList[i * 4 + 1].z = positions[i].z + _right.z;

				_vertexList[i * 4 + 2].x = positions[i].x - _up.x;
				_vertexList[i * 4 + 2].y = positions[i].y - _up.y;
				_vertexList[i * 4 + 2].z = positions[i].z - _up.z;

				_vertexList[i * 4 + 3].x = positions[i].x - _right.x;
				_vertexList[i * 4 + 3].y = positions[i].y - _right.y;
				_vertexList[i * 4 + 3].z = positions[i].z - _right.z;
			}
		}
		_meshFilter.mesh.vertices = _vertexList;

		// Alpha is scaled by ColorAlpha times opacity, then the RGB channels are multiplied by
		// that alpha, giving premultiplied color. For example, (1, 0.5, 0, 1) with ColorAlpha 0.5
		// and opacity 1 becomes (0.5, 0.25, 0, 0.5). With null colors, the existing colors stay
		// and opacity has no effect.
		if (colors != null) {
			for (int i = 0; i < updatedSpritesCount; i++)
			{
				_colorsList[i * 4] = colors[i];
				_colorsList[i * 4].a *= cAlpha;
				_colorsList[i * 4].r *= _colorsList [i * 4].a;
				_colorsList[i * 4].g *= _colorsList [i * 4].a;
				_colorsList[i * 4].b *= _colorsList [i * 4].a;
				// The same color goes to all four corners, so each quad has one flat color.
				_colorsList[i * 4 + 1] = _colorsList[i * 4];
				_colorsList[i * 4 + 2] = _colorsList[i * 4];
				_colorsList[i * 4 + 3] = _colorsList[i * 4];
			}
			_meshFilter.mesh.colors = _colorsList;
		}
    }
}
