/*
 * Holds the per-platform Flurry keys as inspector fields, with no behavior.
 */
using UnityEngine;

public class Flurry : MonoBehaviour {
	
	public string IOSKey = string.Empty;	
	public string AndroidKey = string.Empty;	
}
