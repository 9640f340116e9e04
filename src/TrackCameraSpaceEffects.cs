/*
 * Places pickup particle bursters just off the top edge of the camera view and fires them when a
 * pickup happens on their side of the track. Start reads each burster's authored local position as
 * layout data: x is a horizontal screen fraction and the rounded y gives a lane sign. It then
 * zeroes that position and lays the bursters out. Update repeats the layout whenever the screen
 * size changes, and BurstOnPickup emits from every burster whose lane sign matches the pickup
 * lane's sign.
 */
using UnityEngine;

public class TrackCameraSpaceEffects : MonoBehaviour
{
    public bool BurstsEnabled;

    public Camera Camera;
    public ParticleSystem[] RegularPickupBursters;
    private float[] BursterPositions;
    private int[] BursterLanes;
    private Vector3[] BursterRotations;
    public float BurstersDepth;
    public float BurstersOffscreenOffset;

    private int _screenWidth;
    private int _screenHeight;

    public void BurstOnPickup(int lane, Color trackColor, bool comboChange) {
        if (!BurstsEnabled) return;

        for (int i = 0; i < RegularPickupBursters.Length; i++) {
            // Mathf.Sign returns 1 for zero, so lane 0 fires the same bursters as positive lanes.
            if (Mathf.Sign(lane) != Mathf.Sign(BursterLanes[i])) continue;

            RegularPickupBursters[i].startColor = Color.Lerp(trackColor, Color.white, 0.1f);
            RegularPickupBursters[i].Emit(30);
        }
    }

    private void UpdatePositions() {
        for (int i = 0; i < RegularPickupBursters.Length; i++) {
            // Targets the top pixel row at the stored horizontal fraction and at depth
            // BurstersDepth. For example, a fraction of 0.25 on a 1920-pixel-wide view gives x =
            // 480.
            var target = new Vector3(Camera.pixelWidth * BursterPositions[i], Camera.pixelHeight, BurstersDepth);
            var restoredPos = Camera.ScreenToWorldPoint(target);

            // The burster is parented to the camera before the offset is applied, so
            // BurstersOffscreenOffset moves it along the camera's local up axis.
            RegularPickupBursters[i].transform.parent = Camera.transform;
            RegularPickupBursters[i].transform.position = restoredPos;
            var localPos = RegularPickupBursters[i].transform.localPosition;
            localPos.y += BurstersOffscreenOffset;
            RegularPickupBursters[i].transform.localPosition = localPos;
            RegularPickupBursters[i].transform.localEulerAngles = BursterRotations[i];
        }
    }

    private void Start() {
        BursterPositions = new float[RegularPickupBursters.Length];
        BursterRotations = new Vector3[RegularPickupBursters.Length];
        BursterLanes = new int[RegularPickupBursters.Length];

        for (int i = 0; i < RegularPickupBursters.Length; i++) {
            BursterRotations[i] = RegularPickupBursters[i].transform.localEulerAngles;
            // Authored local positions are reused as settings: x becomes the screen fraction and y
            // the lane, before the position is zeroed.
            BursterPositions[i] = RegularPickupBursters[i].transform.localPosition.x;
            BursterLanes[i] = Mathf.RoundToInt(RegularPickupBursters[i].transform.localPosition.y);
            RegularPickupBursters[i].transform.localPosition = Vector3.zero;
        }

        UpdatePositions();
    }

    private void Update() {
        // The cached size starts at zero, so the first Update also runs the layout. After that it
        // reruns only on a resolution change.
        if (_screenWidth == Screen.width && _screenHeight == Screen.height) return;
        _screenWidth = Screen.width;
        _screenHeight = Screen.height;

        UpdatePositions();
    }
}
