/*
 * Picks the item to surface: the main item if the open list holds that exact instance, otherwise
 * the last one, otherwise null.
 */
namespace WowLauncher.Startup;

internal static class BringForward
{
    public static T? Pick<T>(T? main, IReadOnlyList<T> open) where T : class
    {
        if (main is not null && Contains(open, main)) return main;
        return open.Count > 0 ? open[^1] : null;
    }

    static bool Contains<T>(IReadOnlyList<T> list, T item) where T : class
    {
        // Reference comparison ignores any overridden Equals.
        foreach (var c in list) if (ReferenceEquals(c, item)) return true;
        return false;
    }
}
