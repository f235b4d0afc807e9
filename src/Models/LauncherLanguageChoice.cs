/*
 * Offers a fixed list of launcher language options for a picker, each pairing a language code with
 * a display name. The empty-code entry has no fixed name and asks the localizer for its text on
 * every read. It raises PropertyChanged whenever the localizer reports a change, so bound views
 * re-read its name.
 */
using System.Collections.Generic;
using System.ComponentModel;
using WowLauncher.Localization;

namespace WowLauncher.Models
{

    public sealed class LauncherLanguageChoice : INotifyPropertyChanged
    {
        private readonly string? _fixedName;
        private readonly System.Func<string?>? _resolve;

        public string Code { get; }

        /// <summary>
        /// A fixed name takes priority. Only the follow-game entry has none, and it is built with a
        /// resolver.
        /// </summary>
        public string? DisplayName => _fixedName ?? _resolve!.Invoke();

        private LauncherLanguageChoice(string code, string? fixedName, System.Func<string?>? resolve)
        {
            Code = code;
            _fixedName = fixedName;
            _resolve = resolve;
        }

        public LauncherLanguageChoice(string code, string displayName)
            : this(code, displayName, resolve: null)
        {
        }

        public static IReadOnlyList<LauncherLanguageChoice> All { get; } = Build();

        private static List<LauncherLanguageChoice> Build()
        {
            var followGame = new LauncherLanguageChoice(
                "",
                fixedName: null,
                resolve: () => Loc.T("Settings_Language_FollowGame"));

            // The fixed-name entries never change text, so only this entry subscribes.
            Loc.Changed += followGame.Refresh;

            return new List<LauncherLanguageChoice>
            {
                followGame,
                new("en", "English"),
                new("de", "Deutsch"),
                new("fr", "Français"),
                new("es", "Español"),
                new("ru", "Русский"),
            };
        }

        private void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayName)));

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
