/// <summary>
/// Three gizmo sizing choices for key frames: planet, satellite or accurate.
/// </summary>
public enum KeyFrameGizmoSize
{
    Planet,
    Satellite,
    Accurate,
}
