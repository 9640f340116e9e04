/*
 * Snaps the local x position back to 0 whenever it goes past 1, keeping y and z.
 */
using UnityEngine;

public class PlaylistItemsPositionHack : MonoBehaviour
{
	#region Unity callbacks
	private void Update()
	{
		if(transform.localPosition.x > 1) {
			var position = transform.localPosition;
			position.x = 0f;
			transform.localPosition = position;
		}
	}
	#endregion
}
