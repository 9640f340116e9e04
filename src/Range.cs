/// <summary>
/// Plain value holding a minimum, a maximum and an average float.
/// </summary>
public struct Range
{
    public float Min;
    public float Max;
    public float Average;
}
