/*
 * Runs an external program with System.Diagnostics.Process in a given working directory and
 * captures its standard output and error. The realtime variant also hands each line to the
 * callers' callbacks as it arrives. Standard input is not redirected, so a program that asks a
 * question, such as Terraform's "Enter a value:", reads the answer from the user's console. The
 * cancellation token kills the process and its children.
 */
using System.Diagnostics;
using System.Text;
using Lorvivio.Spinup.Core.Interfaces;

namespace Lorvivio.Spinup.Core.Services;

/// <summary>
/// Process runner backed by System.Diagnostics.Process.
/// </summary>
public class ProcessRunner : IProcessRunner
{
    /// <summary>
    /// Runs a process and captures the output.
    /// </summary>
    public Task<(int ExitCode, string Output, string Error)> RunAsync(
        string fileName,
        string arguments,
        string workingDirectory,
        CancellationToken cancellationToken = default)
    {
        return RunWithRealtimeOutputAsync(fileName, arguments, workingDirectory, null, null, cancellationToken);
    }

    /// <summary>
    /// Runs a process and streams output in real-time.
    /// </summary>
    public async Task<(int ExitCode, string Output, string Error)> RunWithRealtimeOutputAsync(
        string fileName,
        string arguments,
        string workingDirectory,
        Action<string>? onOutput = null,
        Action<string>? onError = null,
        CancellationToken cancellationToken = default)
    {
        var startInfo = new ProcessStartInfo(fileName, arguments)
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };

        using var process = new Process { StartInfo = startInfo };
        var output = new StringBuilder();
        var error = new StringBuilder();

        // Lines arrive on thread-pool threads; each builder is written by one stream only.
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            output.AppendLine(e.Data);
            onOutput?.Invoke(e.Data);
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            error.AppendLine(e.Data);
            onError?.Invoke(e.Data);
        };

        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            throw;
        }

        // The parameterless wait returns only after both redirected streams have been drained.
        process.WaitForExit();
        return (process.ExitCode, output.ToString(), error.ToString());
    }
}
