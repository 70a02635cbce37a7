/*
 * Three kinds of main panel; the default value is Character.
 */
namespace GaldaRia.App.ViewModels.MainScreen;

public enum MainPanelKind
{
    Character,
    Settings,
    JavaMods
}
