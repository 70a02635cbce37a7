/*
 * Contract for playing a chime; the call returns nothing to callers.
 */
namespace GaldaRia.App.Services;

public interface IChimeService
{
    void PlayChime();
}
