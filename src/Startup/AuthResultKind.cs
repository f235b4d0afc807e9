/*
 * Four kinds of authentication result. Success is member zero, so an unset value reads as Success.
 */
namespace WowLauncher.Startup;

public enum AuthResultKind { Success, Rejected, Timeout, Unavailable }
