/*
 * Turns the anchor on when the fader finishes showing the screen and off when it finishes hiding
 * it.
 */
using UnityEngine;

public class AnchorStateFaderLink : MonoBehaviour 
{
	public ScreenFaderBinding Fader;
	public UIAnchor Anchor;

	#region Unity callbacks
	
	private void Awake()
	{
		if (Anchor == null)
		{
			Anchor = GetComponent<UIAnchor>();
		}

		Fader.OnFadeFinish += delegate(bool visible) 
		{
			Anchor.enabled = visible;
		};
	}
	
	#endregion
}
