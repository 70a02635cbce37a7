/*
 * Three tabs for the character column; the default value is Mine.
 */
namespace GaldaRia.App.ViewModels.MainScreen;

public enum CharacterColumnTab
{
    Mine,
    Online,
    Search
}
