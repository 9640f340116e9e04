/// <summary>
/// Contract for anything with a readable and writable float intensity.
/// </summary>
public interface IIntensitySensitive
{
    float Intensity { get; set; }
}
