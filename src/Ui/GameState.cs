/*
 * Screens and phases the UI moves between. Menus use 0 to 14, while the track and its win, lose,
 * pause and difficulty selection states use 20 and 31 to 34.
 */
namespace Ui
{
    public enum GameState
    {
        LoginScreen = 0,
        Menu = 1,
        Settings = 2,
        Achievements = 3,
        News = 4, 
        Help = 5,
        FileSongSelection = 6,
        ShipSelection = 7,
        TrackGeneration = 8,
        ControlsSelection = 9,
        SongSourceSelection = 10,
        EmbeddedSongSelection = 11,
        Marketplace = 12,
        GameCenter = 13,
        Credits = 14,

        Track = 20,
        Win = 31,
        Lose = 32,
        Pause = 33,
        DifficultySelection = 34,
    }
}
