/// <summary>
/// Supplies a single float steering force on request.
/// </summary>
public interface ISteeringForceProvider
{
    float GetSteeringForce();
}
