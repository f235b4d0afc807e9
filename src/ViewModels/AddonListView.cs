/*
 * Three addon list views. All is member zero, so it is the default.
 */
namespace WowLauncher.ViewModels;

public enum AddonListView { All, Installed, Updates }
