using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using QuanoRia.Models;

namespace QuanoRia.Services
{
    /// <summary>
    /// Follows the game's logs/latest.log while a game runs and turns the lines it recognises
    /// (joining a server, opening a singleplayer world) into activity snapshots for the presence.
    /// </summary>
    public class MinecraftActivityTrackerService : IDisposable
    {
        private const int PollIntervalMs = 1000;

        /// <summary>
        /// How many bytes from the top of the log are kept to notice that the game wrote the file
        /// anew even when the new file is already longer than the position read. Each log starts
        /// with a time stamp, so the top of a new file differs from the old one's.
        /// </summary>
        private const int HeadLength = 64;

        /// <summary>The client's line on joining a server: "[time] [thread/LEVEL]: Connecting to host, port".</summary>
        private static readonly Regex ConnectingLine = new(@"^\[[^\]]*\] \[[^\]]*\]: Connecting to (?<host>.+), \d+$");

        /// <summary>The client's line on opening a singleplayer world.</summary>
        private static readonly Regex IntegratedServerLine = new(@"^\[[^\]]*\] \[[^\]]*\]: Starting integrated minecraft server version ");

        private readonly object _lock = new object();
        private Timer? _timer;
        private string _logPath = string.Empty;
        private long _position;
        private byte[] _head = Array.Empty<byte>();

        public event Action<GameActivitySnapshot>? ActivityChanged;

        /// <summary>
        /// Starts following <c>&lt;gameDir&gt;/logs/latest.log</c> from its present end, since the
        /// lines already there are from before this game. A missing file is waited for and read
        /// from its top once the game creates it. Restarts the watch when one is running.
        /// </summary>
        public void Start(string gameDir)
        {
            lock (_lock)
            {
                StopTimer();
                _logPath = Path.Combine(gameDir, "logs", "latest.log");
                _position = 0;
                _head = Array.Empty<byte>();
                try
                {
                    using var stream = OpenLog();
                    _head = ReadHead(stream);
                    _position = stream.Length;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Not there yet: the first tick that finds it reads it from the top.
                }

                Timer? timer = null;
                timer = new Timer(_ => OnTick(timer!), null, Timeout.Infinite, Timeout.Infinite);
                _timer = timer;
                timer.Change(PollIntervalMs, Timeout.Infinite);
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                StopTimer();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void StopTimer()
        {
            _timer?.Dispose();
            _timer = null;
        }

        /// <summary>
        /// One poll: reads the new complete lines and raises their snapshots outside the lock, so a
        /// slow handler does not hold up Stop. The timer is re-armed only after the read, so polls
        /// never overlap; a tick of a watch that was stopped or restarted does nothing.
        /// </summary>
        private void OnTick(Timer timer)
        {
            var snapshots = new List<GameActivitySnapshot>();
            lock (_lock)
            {
                if (!ReferenceEquals(timer, _timer))
                    return;

                try
                {
                    ReadNewLines(snapshots);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Missing or being replaced right now; the next tick tries again.
                }

                timer.Change(PollIntervalMs, Timeout.Infinite);
            }

            foreach (var snapshot in snapshots)
                ActivityChanged?.Invoke(snapshot);
        }

        private void ReadNewLines(List<GameActivitySnapshot> snapshots)
        {
            using var stream = OpenLog();
            var length = stream.Length;
            var head = ReadHead(stream);
            var shared = Math.Min(head.Length, _head.Length);
            // The game writes the file anew at each start: it got shorter than what was read, or
            // its top is no longer the one seen before. Either way it is read again from the top.
            if (length < _position || !head.AsSpan(0, shared).SequenceEqual(_head.AsSpan(0, shared)))
                _position = 0;
            _head = head;

            if (length <= _position)
                return;

            var bytes = new byte[length - _position];
            stream.Position = _position;
            stream.ReadExactly(bytes);

            // Only complete lines are taken; a line still being written is read on a later tick.
            var end = Array.LastIndexOf(bytes, (byte)'\n');
            if (end < 0)
                return;
            _position += end + 1;

            foreach (var line in Encoding.UTF8.GetString(bytes, 0, end).Split('\n'))
            {
                var snapshot = ParseLine(line.TrimEnd('\r'));
                if (snapshot != null)
                    snapshots.Add(snapshot);
            }
        }

        private static GameActivitySnapshot? ParseLine(string line)
        {
            var connecting = ConnectingLine.Match(line);
            if (connecting.Success)
            {
                return new GameActivitySnapshot
                {
                    Mode = "multiplayer",
                    Activity = "Sunucuda Oynuyor",
                    Detail = connecting.Groups["host"].Value
                };
            }

            if (IntegratedServerLine.IsMatch(line))
            {
                return new GameActivitySnapshot
                {
                    Mode = "singleplayer",
                    Activity = "Tek Oyunculu Dünyada",
                    Detail = "Tek Oyunculu"
                };
            }

            return null;
        }

        /// <summary>The game keeps the log open for writing and rolls it over at start, so both are allowed.</summary>
        private FileStream OpenLog()
        {
            return new FileStream(_logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        private static byte[] ReadHead(FileStream stream)
        {
            var head = new byte[Math.Min(HeadLength, stream.Length)];
            stream.Position = 0;
            stream.ReadExactly(head);
            return head;
        }
    }
}
