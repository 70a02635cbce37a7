/*
 * Runs an external executable with the given arguments and optional environment overrides, streams
 * every output and error line to a callback, and returns the exit code. Standard output lines also
 * go to an optional second callback, so callers can tell real output apart from stderr and from
 * the echoed command line. On cancellation the process tree is killed and the cancellation is
 * rethrown.
 */
using System.Diagnostics;

namespace GaldaRia.App.Services.Necroid;

internal sealed class NecroidProcessRunner
{
    /// <summary>
    /// Convenience overload that has no stdout-only callback.
    /// </summary>
    public Task<int> RunAsync(
        string necroidExe,
        string workingDir,
        IReadOnlyList<string> args,
        Action<string> onLine,
        CancellationToken ct,
        IReadOnlyDictionary<string, string>? env = null)
        => RunAsync(necroidExe, workingDir, args, onLine, onStdoutLine: null, ct, env);

    public async Task<int> RunAsync(
        string necroidExe,
        string workingDir,
        IReadOnlyList<string> args,
        Action<string> onLine,
        Action<string>? onStdoutLine,
        CancellationToken ct,
        IReadOnlyDictionary<string, string>? env = null)
    {
        // Standard input is redirected so that it can be closed right after start, which leaves
        // the child with no input to wait on.
        var psi = new ProcessStartInfo
        {
            FileName = necroidExe,
            WorkingDirectory = workingDir,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);

        if (env is not null)
        {
            foreach (var kvp in env)
                psi.Environment[kvp.Key] = kvp.Value;
        }

        using var proc = new Process
        {
            StartInfo = psi,
            EnableRaisingEvents = true,
        };

        proc.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            onLine(e.Data);
            // Fires only for real stdout (not stderr / the "$ <command>" banner).
            onStdoutLine?.Invoke(e.Data);
        };
        proc.ErrorDataReceived += (_, e) =>
        {
            if (e.Data != null) onLine(e.Data);
        };

        // The command is echoed before start, so callers see it even if starting fails. This line
        // goes only to onLine.
        onLine("$ necroid " + string.Join(' ', args));

        if (!proc.Start())
            throw new InvalidOperationException($"Failed to start {necroidExe}");

        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();

        try { proc.StandardInput.Close(); } catch { }

        try
        {
            await proc.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Kill failures are swallowed so that the original cancellation still propagates to
            // the caller.
            try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { }
            throw;
        }

        return proc.ExitCode;
    }
}
