/*
 * Sections of the settings view, from Appearance through About, in declared order.
 */
namespace DalmeTia.App.ViewModels;

public enum SettingsPage
{
    Appearance,
    View,
    Interaction,
    Storage,
    Advanced,
    About
}
