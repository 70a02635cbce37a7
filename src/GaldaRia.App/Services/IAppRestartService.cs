namespace GaldaRia.App.Services;

/// <summary>Relaunches the app.</summary>
public interface IAppRestartService
{
    /// <summary>Starts a new instance of the app, then exits this one.</summary>
    void RelaunchAndExit();
}
