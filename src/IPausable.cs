/// <summary>
/// Contract for anything with a readable and writable paused flag.
/// </summary>
public interface IPausable
{
    bool Paused { get; set; }
}
