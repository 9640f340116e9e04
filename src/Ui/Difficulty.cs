namespace Ui
{
    public enum Difficulty
    {
        Beginner,
        Normal,
        Hardcore,
        Insane,
    }
}
