/*
 * Records the outcome of a locale operation: a success flag, the locale, and on failure a message
 * with a LanguageError code.
 */
using System.Text.Json;
namespace WowLauncher.Core.Services;
public enum LanguageError
{
    None,
    ExecutableNotFound,
    PatchFileMissing,
    UnsupportedLocale,
    WineNotAvailable,
    AccessDenied,
    ProcessFailed,
    CheckFailed,
    Other
}
public sealed record VanillaLocaleResult(bool Ok, string Locale, string? Error = null, LanguageError ErrorCode = LanguageError.None)
{
    public static VanillaLocaleResult Success(string locale) => new(true, locale);
    /// <summary>
    /// Failures without an explicit code are tagged Other, while Success leaves Error null and
    /// ErrorCode as None.
    /// </summary>
    public static VanillaLocaleResult Failed(string locale, string error, LanguageError code = LanguageError.Other) => new(false, locale, error, code);
}
