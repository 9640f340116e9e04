/*
 * Keeps this object offset by a fraction of the child viewport's on-screen size. Whenever that
 * size changes or the object has moved, it scrolls the draggable camera back to y 0.
 */
using UnityEngine;

public class DraggableCameraAnchor : MonoBehaviour
{
	public Camera sourceCamera;
	public Vector2 anchor;

	private UIViewport mTarget;
	private UIDraggableCamera mDraggable;
	private Rect mPrevRect;
	private Vector3 mPrevPosition;
	
	void Start()
	{
		mTarget = GetComponentInChildren<UIViewport>();
		mDraggable = GetComponentInChildren<UIDraggableCamera>();
		if (sourceCamera == null)
		{
			sourceCamera = Camera.main;
		}
	}
	
	void LateUpdate()
	{
		Vector3 pos0 = sourceCamera.WorldToScreenPoint(mTarget.topLeft.position);
		Vector3 pos1 = sourceCamera.WorldToScreenPoint(mTarget.bottomRight.position);
	
		// The rect spans the viewport corners in screen pixels. For example, anchor (0.5, 0.5) on
		// an 800 by 600 rect places the object at (400, 300, 0).
		Rect rect = new Rect(pos0.x, pos1.y, pos1.x - pos0.x, pos0.y - pos1.y);
	
		if (rect.width != mPrevRect.width || 
			rect.height != mPrevRect.height || 
			Vector3.Distance(transform.position, mPrevPosition) > 0.1f)
		{
			Vector3 position = mDraggable.transform.localPosition;
			position.y = 0f;
			mDraggable.transform.localPosition = position;
		}

		mPrevRect = rect;
		mPrevPosition = transform.position;
		transform.localPosition = new Vector3(rect.width * anchor.x, rect.height * anchor.y, 0);
	}
}
