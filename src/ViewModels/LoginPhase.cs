/*
 * Seven login phases numbered from zero in the order declared, so ColdStart is the default.
 */
namespace WowLauncher.ViewModels;

public enum LoginPhase { ColdStart, Login, Authenticating, Succeeded, Transition, Done, Halted }
