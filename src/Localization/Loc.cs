using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace WowLauncher.Localization;

/// <summary>
/// The launcher's texts, read from the embedded Strings.{language}.json maps. A key the current
/// language lacks shows its English text, and a key no map has shows the key itself.
/// </summary>
public static class Loc
{
    /// <summary>Told when the launcher language changes.</summary>
    public interface IFollower
    {
        void OnLanguageChanged();
    }

    private const string Fallback = "en";

    private static readonly object Gate = new();
    private static readonly Dictionary<string, Dictionary<string, string>> Maps = new(StringComparer.OrdinalIgnoreCase);
    // Followers are held weakly: view models are rarely disposed, and a language switch must not
    // keep them alive.
    private static readonly List<WeakReference<IFollower>> Followers = new();
    private static string _current = Fallback;

    public static event Action? Changed;

    /// <summary>
    /// The launcher language as a culture name such as "en" or "de". Setting it switches the
    /// language: an empty name means English, and a game locale such as "deDE" means "de".
    /// </summary>
    public static string Current
    {
        get => _current;
        set
        {
            var name = string.IsNullOrEmpty(value) ? Fallback
                : value.Length == 4 && char.IsUpper(value[2]) ? value[..2]
                : value;
            if (string.Equals(name, _current, StringComparison.OrdinalIgnoreCase)) return;
            _current = name;
            Changed?.Invoke();
            foreach (var follower in LiveFollowers()) follower.OnLanguageChanged();
        }
    }

    public static string T(string key)
    {
        var language = _current.Split('-', '_')[0];
        return Map(language).TryGetValue(key, out var text) || Map(Fallback).TryGetValue(key, out text)
            ? text
            : key;
    }

    public static string F(string key, params object?[] args)
    {
        CultureInfo culture;
        try { culture = CultureInfo.GetCultureInfo(_current); }
        catch (CultureNotFoundException) { culture = CultureInfo.InvariantCulture; }
        return string.Format(culture, T(key), args);
    }

    public static void AddFollower(IFollower follower)
    {
        lock (Gate)
        {
            Followers.RemoveAll(w => !w.TryGetTarget(out _));
            Followers.Add(new WeakReference<IFollower>(follower));
        }
    }

    public static void RemoveFollower(IFollower follower)
    {
        lock (Gate)
        {
            Followers.RemoveAll(w => !w.TryGetTarget(out var f) || ReferenceEquals(f, follower));
        }
    }

    private static List<IFollower> LiveFollowers()
    {
        var live = new List<IFollower>();
        lock (Gate)
        {
            foreach (var w in Followers)
                if (w.TryGetTarget(out var f)) live.Add(f);
        }
        return live;
    }

    /// <summary>A language without an embedded map gets an empty one.</summary>
    private static Dictionary<string, string> Map(string language)
    {
        lock (Gate)
        {
            if (Maps.TryGetValue(language, out var map)) return map;
            using var stream = Open(language.ToLowerInvariant());
            map = stream is null ? new() : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
            Maps[language] = map;
            return map;
        }
    }

    private static Stream? Open(string language) =>
        typeof(Loc).Assembly.GetManifestResourceStream($"WowLauncher.Localization.Strings.{language}.json");
}
