// Stand-in for SimHub (the host program): the game data it passes to DataUpdate every frame.
namespace GameReaderCommon
{
    public class GameData
    {
        public bool GameRunning { get; set; }
        public StatusData NewData { get; set; }
    }

    public class StatusData
    {
        public double SpeedKmh { get; set; }
    }
}
