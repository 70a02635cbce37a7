/*
 * Lists the selectable visual themes with explicit numbers, so reordering members keeps each
 * value.
 */
namespace GaldaRia.App.Services;

/// <summary>User-selectable visual theme.</summary>
public enum AppTheme
{
    Wasteland = 0,
    Pink = 1,
    Techno = 2,
    CoffeeAndCream = 3,
    EnglishCoast = 4,
    OrangeCreamsicle = 5,
    SkyScape = 6,
    NightWitch = 7,
    Inferno = 8
}
