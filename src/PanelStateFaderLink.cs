/*
 * Enables the panel, draggable camera and drag object only while the linked fader's last fade left
 * the screen visible. Awake fills missing components from this object. Without a fader, Update
 * keeps looking for a parent link and borrows its fader and camera.
 */
using UnityEngine;

public class PanelStateFaderLink : MonoBehaviour 
{
	public ScreenFaderBinding Fader;
	public UIPanel Panel;
	public UIDraggableCamera DraggableCamera;
	public UIDragObject DragObject;

	private System.Action<bool> _onFadeFinish;

	#region Unity callbacks
	
	private void Awake()
	{
		if (Panel == null)
		{
			Panel = GetComponent<UIPanel>();
		}

		if (DraggableCamera == null)
		{
			DraggableCamera = GetComponent<UIDraggableCamera>();
		}

		if (DragObject == null)
		{
			DragObject = GetComponent<UIDragObject>();
		}

		if(Fader != null) 
		{
			SetFaderCallback();
		}
	}

	private void SetFaderCallback()
	{
		Fader.OnFadeFinish += _onFadeFinish = delegate(bool visible) 
		{
			if (Panel != null)
			{
				Panel.enabled = visible;
			}
			
			if (DraggableCamera != null)
			{
				DraggableCamera.enabled = visible;
			}

			if (DragObject != null)
			{
				DragObject.enabled = visible;
			}
		};
	}

	private void Update()
	{
		if (Fader == null) 
		{
			var parent = NguiUtils.GetComponentInParentsExcluding<PanelStateFaderLink>(gameObject);
			if (parent != null) 
			{
				if (DraggableCamera == null) 
				{
					DraggableCamera = parent.DraggableCamera;
				}

				if (Fader == null) 
				{
					Fader = parent.Fader;
				}

				if(Fader != null) 
				{ 
					SetFaderCallback();	

					// The fader may have finished before the link was made, so the panel, camera and
					// drag object are set to the fader's current visibility at once.
					if (Panel != null)
					{
						Panel.enabled = Fader.Visible;
					}

					if (DraggableCamera != null)
					{
						DraggableCamera.enabled = Fader.Visible;
					}

					if (DragObject != null)
					{
						DragObject.enabled = Fader.Visible;
					}
				}
			}
		}
	}

	private void OnDestroy()
	{
		if (Fader != null)
		{
			Fader.OnFadeFinish -= _onFadeFinish;
		}
	}

	#endregion
}
