/*
 * Placed marker whose fields describe one key frame. The KeyFrame property builds a new KeyFrame
 * from this anchor on every read.
 */
using System;
using UnityEngine;

public class KeyFrameAnchor : MonoBehaviour
{
	public KeyFrameGizmoSize GizmoSize;

	public GameObject SourcePath;
	public GameObject SourceAnchor;
	public float Time;
	public int PlanetPositionIndex;
	public float Difficulty;
	public bool Pivot;
	public float BaseColor = -1;
	public float ColorRange = -1;

	public KeyFrame KeyFrame
	{
		get
		{
			return new KeyFrame(this);
		}
	}

}

/// <summary>
/// Serializable, so Unity can store and show it as a nested field.
/// </summary>
[Serializable]
public class LanesRendererParams
{
	public float TimeStep;
	public float LanesJumpOffset;
	public float LanesJumpHeight;
	public float ShipJumpHeight;

}
