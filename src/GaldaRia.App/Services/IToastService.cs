/*
 * Shows a transient message; a null duration leaves timing to the implementation.
 */
namespace GaldaRia.App.Services;

/// <summary>Transient notification surface.</summary>
public interface IToastService
{
    void Show(string message, TimeSpan? duration = null);
}
