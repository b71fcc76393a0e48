using System.Collections.Concurrent;
using QuanoRia.Models;
using QuanoRia.Services;
using Xunit;

namespace QuanoRia.Tests
{
    public class ActivityTrackerTests : IDisposable
    {
        private readonly string _gameDir = Path.Combine(Path.GetTempPath(), "quanoria-activity-" + Guid.NewGuid().ToString("N"));
        private readonly MinecraftActivityTrackerService _tracker = new MinecraftActivityTrackerService();
        private readonly BlockingCollection<GameActivitySnapshot> _snapshots = new BlockingCollection<GameActivitySnapshot>();

        public ActivityTrackerTests()
        {
            _tracker.ActivityChanged += snapshot => _snapshots.Add(snapshot);
        }

        private string LogPath => Path.Combine(_gameDir, "logs", "latest.log");

        private GameActivitySnapshot? NextSnapshot()
        {
            return _snapshots.TryTake(out var snapshot, TimeSpan.FromSeconds(5)) ? snapshot : null;
        }

        /// <summary>
        /// Lines already in the log (here an old join) are from before the game's start and are
        /// skipped; an appended line of each kind gives its snapshot.
        /// </summary>
        [Theory]
        [InlineData("[12:00:00] [Render thread/INFO]: Connecting to play.example.net, 25565", "multiplayer", "Sunucuda Oynuyor", "play.example.net")]
        [InlineData("[12:00:00] [Render thread/INFO]: Starting integrated minecraft server version 1.21.4", "singleplayer", "Tek Oyunculu Dünyada", "Tek Oyunculu")]
        public void AppendedLine_RaisesItsSnapshot(string line, string mode, string activity, string detail)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            File.WriteAllText(LogPath, "[11:00:00] [Render thread/INFO]: Connecting to old.example.net, 25565\n");
            _tracker.Start(_gameDir);

            File.AppendAllText(LogPath, line + "\n");

            var snapshot = NextSnapshot();
            Assert.NotNull(snapshot);
            Assert.Equal(mode, snapshot.Mode);
            Assert.Equal(activity, snapshot.Activity);
            Assert.Equal(detail, snapshot.Detail);
        }

        /// <summary>
        /// The game writes latest.log anew at each start. Whether the file was missing at Start,
        /// or is rewritten shorter or longer than what was read, the new file is read from its top.
        /// </summary>
        [Theory]
        [InlineData(-1)]
        [InlineData(50)]
        [InlineData(1)]
        public void LogWrittenAnew_IsReadFromItsTop(int oldLines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            if (oldLines >= 0)
                File.WriteAllText(LogPath, string.Concat(Enumerable.Repeat("[11:00:00] [main/INFO]: Eski oturum satiri\n", oldLines)));
            _tracker.Start(_gameDir);

            File.WriteAllText(LogPath,
                "[12:00:01] [Render thread/INFO]: Connecting to new.example.net, 25565\n"
                + string.Concat(Enumerable.Repeat("[12:00:02] [Render thread/INFO]: Yeni oturum\n", 5)));

            var snapshot = NextSnapshot();
            Assert.NotNull(snapshot);
            Assert.Equal("new.example.net", snapshot.Detail);
        }

        public void Dispose()
        {
            _tracker.Dispose();
            Directory.Delete(_gameDir, true);
        }
    }
}
