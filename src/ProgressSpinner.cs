/*
 * Spins about z at Speed degrees per second. A Snap above 1 steps the angle toward zero: Speed 180
 * at 1.3 s gives -234, which snaps by 45 to -225.
 */
using UnityEngine;

public class ProgressSpinner : MonoBehaviour
{
	public float Snap;
	public float Speed = 180.0f;
	
	private void LateUpdate()
	{
		Vector3 angles = transform.localEulerAngles;
		
		angles.z = -Time.time * Speed;
		if(Snap > 1)
		{
			angles.z = Snap * (int)(angles.z / Snap);
		}
		
		transform.localEulerAngles = angles;
	}
}
