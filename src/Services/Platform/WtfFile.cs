using System.Text;

namespace WowLauncher.Services.Platform;

/// <summary>The client's .wtf files: Latin-1 text, one <c>SET name "value"</c> per line.</summary>
internal static class WtfFile
{
    /// <summary>
    /// Drops every line the predicate names (read without its carriage return), keeps the others
    /// as they were and adds the given lines at the end; written beside the file first, then
    /// moved over it.
    /// </summary>
    internal static void RemoveLines(string path, Func<string, bool> remove, params string[] append)
    {
        var kept = Encoding.Latin1.GetString(File.ReadAllBytes(path)).Split('\n')
            .Where(line => !remove(line.TrimEnd('\r'))).ToList();
        // A file ending in a newline splits into a last empty piece, which keeps that ending.
        if (append.Length > 0)
        {
            if (kept.Count > 0 && kept[^1].Length == 0) kept.RemoveAt(kept.Count - 1);
            var cr = kept.Any(line => line.EndsWith('\r')) ? "\r" : "";
            kept.AddRange(append.Select(line => line + cr));
            kept.Add("");
        }
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, Encoding.Latin1.GetBytes(string.Join("\n", kept)));
        AtomicFile.Replace(temp, path);
    }
}
