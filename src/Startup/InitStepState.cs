/*
 * Step states are numbered from zero in the order listed, so Pending is the default.
 */
namespace WowLauncher.Startup;

public enum InitStepState { Pending, Running, Done, Failed }
