/*
 * Three launch results; an unset value defaults to Launched, the zero member.
 */
using GaldaRia.Core.Models;

namespace GaldaRia.App.Services.MainScreen;

public enum GameLaunchOutcome
{
    Launched,
    NoCredentials,
    Failed
}
