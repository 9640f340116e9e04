/*
 * Converts a float track result into a whole number of stars.
 */
namespace Ui
{
    public interface IStarsSettings
    {
        int GetStarsCount(float result);
    }
}
