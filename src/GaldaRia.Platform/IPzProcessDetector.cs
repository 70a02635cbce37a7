/*
 * Contract for reporting whether a matching process is currently running; implementations decide
 * what counts as a match.
 */
namespace GaldaRia.Platform;

public interface IPzProcessDetector
{
    bool IsPzRunning();
}
