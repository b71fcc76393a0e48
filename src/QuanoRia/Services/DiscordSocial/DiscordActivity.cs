using System;
using System.Collections.Generic;

namespace QuanoRia.Services.DiscordSocial
{
    /// <summary>Discord's activity type; the launcher only shows "Playing".</summary>
    public enum DiscordActivityKind
    {
        Playing = 0
    }

    /// <summary>Which field Discord shows in the member list next to the name; the app's name.</summary>
    public enum DiscordStatusDisplay
    {
        Name = 0
    }

    /// <summary>The images of an activity (an asset key or an https URL), their hover texts and links.</summary>
    public class DiscordActivityAssets
    {
        public string? LargeImage { get; set; }
        public string? LargeText { get; set; }
        public string? LargeUrl { get; set; }
        public string? SmallImage { get; set; }
        public string? SmallText { get; set; }
        public string? SmallUrl { get; set; }
    }

    /// <summary>When the shown activity began; Discord counts the elapsed time from it.</summary>
    public class DiscordActivityTimestamps
    {
        public DateTime? StartUtc { get; set; }
    }

    /// <summary>
    /// One rich presence as the backends send it. Empty fields are left out of what Discord gets.
    /// </summary>
    public class DiscordActivity
    {
        /// <summary>Discord shows two buttons at most.</summary>
        private const int MaxButtons = 2;

        private readonly List<(string Label, string Url)> _buttons = new();

        public DiscordActivityKind Type { get; set; }
        public DiscordStatusDisplay StatusDisplay { get; set; }
        public string? Details { get; set; }
        public string? State { get; set; }
        public string? DetailsUrl { get; set; }
        public string? StateUrl { get; set; }
        public DiscordActivityAssets? Assets { get; set; }
        public DiscordActivityTimestamps? Timestamps { get; set; }

        public IReadOnlyList<(string Label, string Url)> Buttons => _buttons;

        /// <summary>Adds a link button; buttons beyond the second are dropped.</summary>
        public void AddButton(string label, string url)
        {
            if (_buttons.Count < MaxButtons)
                _buttons.Add((label, url));
        }

        /// <summary>The start time in Unix milliseconds, as both backends send it, or null.</summary>
        internal long? StartUnixMilliseconds => Timestamps?.StartUtc is DateTime start
            ? new DateTimeOffset(DateTime.SpecifyKind(start, DateTimeKind.Utc)).ToUnixTimeMilliseconds()
            : null;
    }
}
