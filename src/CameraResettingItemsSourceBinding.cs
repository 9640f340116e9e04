/*
 * Keeps a draggable camera pinned to its starting spot while it shows a bound item list. Start
 * records the camera's local position with y forced to 0 and snaps the camera there. A clear of
 * the collection and any horizontal drift of more than one unit in Update both run the same reset:
 * disable the spring, restore the stored position and zero the drag momentum.
 */
using UnityEngine;
using EZData;

[System.Serializable]
public class CameraResettingItemsSourceBinding : NguiItemsSourceBinding
{
    public Camera Camera;
    public UIDraggableCamera DraggableCamera;
    public SpringPosition SpringPosition;
    /// <summary>
    /// Reset target. Its y is held at 0, so every reset also returns the camera to y = 0.
    /// </summary>
    Vector3 _initialPosition;

    public override void Start()
    {
        base.Start();

        _initialPosition = Camera.transform.localPosition;
        _initialPosition.y = 0.0f;
        Camera.transform.localPosition = _initialPosition;

        _collection.OnItemsClear += delegate
        {
            // The spring is looked up lazily on the draggable camera's object and then cached; if
            // there is none, the reset goes on without it.
            if (SpringPosition == null)
            {
                SpringPosition = DraggableCamera.gameObject.GetComponent<SpringPosition>();
            }

            if (SpringPosition != null)
            {
                SpringPosition.enabled = false;
            }

            _initialPosition.y = 0.0f;
            Camera.transform.localPosition = _initialPosition;
            DraggableCamera.currentMomentum = Vector2.zero;
        };
    }

    public void Update()
    {
        if (Mathf.Abs(_initialPosition.x - Camera.transform.localPosition.x) > 1.0f)
        {
            if (SpringPosition == null)
            {
                SpringPosition = DraggableCamera.gameObject.GetComponent<SpringPosition>();
            }

            if (SpringPosition != null)
            {
                SpringPosition.enabled = false;
            }

            _initialPosition.y = 0.0f;
            Camera.transform.localPosition = _initialPosition;
            DraggableCamera.currentMomentum = Vector2.zero;
        }
    }
}
