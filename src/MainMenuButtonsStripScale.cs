/*
 * Shrinks this object uniformly so that the content size, converted to screen pixels through the
 * UI root's ScaleAdjust, fits the screen. It never grows past the scale captured in Start, and it
 * recomputes only when the screen or content size changes.
 */
using UnityEngine;
using Ui;

public class MainMenuButtonsStripScale : MonoBehaviour
{
	public int ContentWidth;
	public int ContentHeight;
	public Vector3 _baseScale;
	private UIRoot _uiRoot;

	#region Private fields

	private Vector3 _scale;
	private int _prevWidth;
	private int _prevHeight;
	private int _prevContentWidth;
	private int _prevContentHeight;

	#endregion
	
	#region Unity callbacks
	
	private void Start()
	{
		_baseScale = transform.localScale;
		_uiRoot = NguiUtils.GetComponentInParents<UIRoot>(gameObject);
	}
	
	private void Update()
	{
		if(_prevWidth == Screen.width && _prevHeight == Screen.height && _prevContentWidth == ContentWidth && _prevContentHeight == ContentHeight) {
			return;
		}

		float scaleAdjust = _uiRoot.ScaleAdjust;

		float contentWidth = ContentWidth/scaleAdjust;
		float contentHeight = ContentHeight/scaleAdjust;

		float scaleX = 1;
		if (ContentWidth > 0 && contentWidth > Screen.width) 
		{
			// Example: ContentWidth 1200 at ScaleAdjust 1 on a 960-pixel screen gives 0.8. A
			// content size of 0 leaves its axis at 1, and the smaller of the two axis factors
			// wins.
			scaleX = Screen.width / contentWidth;
		}

		float scaleY = 1;
		if (ContentHeight > 0 && contentHeight > Screen.height) 
		{
			scaleY = Screen.height / contentHeight;
		}

		float scale = Mathf.Min (scaleX, scaleY);
		
		_scale.x = _baseScale.x*scale;
		_scale.y = _baseScale.y*scale;
		_scale.z = _baseScale.z*scale;
		transform.localScale = _scale;
		
		_prevWidth = Screen.width;
		_prevHeight = Screen.height;

		_prevContentWidth = ContentWidth;
		_prevContentHeight = ContentHeight;
	}
	#endregion
}
