/// <summary>
/// Contract for anything with a readable and writable Enabled flag.
/// </summary>
public interface IEnablabe
{
    bool Enabled { get; set; }
}
