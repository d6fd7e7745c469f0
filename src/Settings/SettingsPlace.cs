namespace NorriTo.Settings;

/// <summary>The settings window a relocated setting now lives in.</summary>
public enum SettingsPlace
{
    About,
    Monitor,
}
