/*
 * Three ascending star-rating thresholds, serializable so Unity can store and edit them.
 */
using UnityEngine;

[System.Serializable]
public class StarsSettings {

	public float star1Threshold = 0.4f;
	public float star2Threshold = 0.7f;
	public float star3Threshold = 0.9f;

}
