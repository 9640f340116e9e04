/*
 * Kinds of recent song slot: a file, an add action, or a free slot.
 */
namespace Ui
{
    public enum RecentSongType
    {
        File,
        Add,
        FreeSlot
    }
}
