/// <summary>
/// Read-only float values for health, regeneration, evasion and reaction.
/// </summary>
public interface IBoosts
{
    float Health { get; }
    float Regeneration { get; }
    float Evasion { get; }
    float Reaction { get; }
}
