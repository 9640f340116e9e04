/*
 * Holds a planet prefab, a heat-color value with its range and a per-difficulty index. Because it
 * also runs in edit mode, Update refreshes three preview colors for the value minus the range, the
 * value itself and the value plus the range.
 */
using UnityEngine;

[ExecuteInEditMode]
public class PlanetLink : MonoBehaviour
{
	public GameObject PlanetPrefab;

	public float BaseColor;

	public float ColorRange;

	public Color BaseColorPreview_From;

	public Color BaseColorPreview;

	public Color BaseColorPreview_To;

	public int BeginnerIndex;

	public int NormalIndex;

	public int HardcoreIndex;

	public bool ForceFirstSpawn = false;

	public int GetIndex(Ui.Difficulty d)
	{
		// Insane, and any other difficulty besides Beginner and Normal, falls through to
		// HardcoreIndex.
		switch (d)
		{
			case Ui.Difficulty.Beginner: return BeginnerIndex;
			case Ui.Difficulty.Normal:   return NormalIndex;
			default:
				return HardcoreIndex;
		}
	}

	public void Update()
	{
		BaseColorPreview_From = Core.HeatColor(BaseColor - ColorRange);
		BaseColorPreview = Core.HeatColor(BaseColor);
		BaseColorPreview_To = Core.HeatColor(BaseColor + ColorRange);
	}
}
