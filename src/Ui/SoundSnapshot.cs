/*
 * Keeps a resizable list of frequency bands for display.
 */
using EZData;


namespace Ui {
  public class SoundSnapshot : Context {
    private readonly Collection<FrequencyBand> _privateBands = new Collection<FrequencyBand> (false);
    public SoundSnapshot() { }

    public Collection<FrequencyBand> Bands {
      get {
        return _privateBands;
      }
    }

    /// <summary>
    /// Example: with 3 bands, a count of 5 appends two new bands, and a count of 1 removes the last
    /// two.
    /// </summary>
    public void SetBandsCount(int bandsCount) {
      int count = Bands.Count;
      for (int i = count; i < bandsCount; ++i) {
        Bands.Add(new FrequencyBand());
      }
      while (Bands.Count > bandsCount) {
        Bands.Remove(Bands.Count - 1);
      }
    }
  }
}
