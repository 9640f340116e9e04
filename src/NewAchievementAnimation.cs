/*
 * Pulses the scale between MinScale and MaxScale once every AnimationLength seconds, starting
 * halfway at time 0.
 */
using UnityEngine;

public class NewAchievementAnimation : MonoBehaviour
{	public float AnimationLength = 1;

	public float MinScale = 1;
	public float MaxScale= 1.5f;
	
	private void Update()
	{
		transform.localScale = Vector3.one * Mathf.Lerp(
			MinScale, 
			MaxScale, 
			(1 + Mathf.Sin((2 * Mathf.PI / AnimationLength) * Time.time)) / 2);
	}
}
