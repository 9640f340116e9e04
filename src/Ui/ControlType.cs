/*
 * Player control scheme: tilt or touch input.
 */
namespace Ui
{
    public enum ControlType
    {
        Tilt,
        Touch
    }
}
