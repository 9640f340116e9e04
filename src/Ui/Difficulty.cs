/*
 * Difficulty levels from Beginner (0) to Insane (3), with Unknown as -1.
 */
namespace Ui
{
    public enum Difficulty
    {
        Beginner,
        Normal,
        Hardcore,
        Insane,
        Unknown = -1,
    }
}
