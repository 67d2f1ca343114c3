/*
 * Theme modes the UI can be set to: Light, Dark or System.
 */
namespace Outline.Legacy.UI;

public enum AppThemeMode { Light, Dark, System }
