using UnityEngine;

public class ScreenTransition : MonoBehaviour
{
	void Start () 
	{
	
	}
	
	void Update () 
	{
		transform.RotateAround(new Vector3(0.0f, 1.0f, 0.0f), Time.deltaTime);
	}
}
