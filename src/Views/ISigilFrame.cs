/*
 * Lets a view give a sigil centre as a nullable Avalonia Point, so callers must handle null.
 */
using Avalonia;

namespace WowLauncher.Views;

public interface ISigilFrame
{
    Point? SigilCentre();
}
