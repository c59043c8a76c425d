/*
 * Runs an external program with System.Diagnostics.Process in a given working directory and
 * captures its standard output and error. The realtime variant also hands each line to the
 * callers' callbacks as it arrives. Standard input is not redirected, so a program that asks a
 * question, such as Terraform's "Enter a value:", reads the answer from the user's console; the
 * unfinished prompt line is handed on after a short pause so that the user sees it. The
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

        process.Start();
        var pumps = Task.WhenAll(
            PumpAsync(process.StandardOutput, output, onOutput),
            PumpAsync(process.StandardError, error, onError));

        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            throw;
        }

        await pumps;
        return (process.ExitCode, output.ToString(), error.ToString());
    }

    /// <summary>
    /// Reads a stream to its end, collecting its text and handing on each line. A line left
    /// unfinished for a moment, such as a prompt waiting for an answer, is handed on as it stands.
    /// </summary>
    private static async Task PumpAsync(StreamReader reader, StringBuilder text, Action<string>? onLine)
    {
        var buffer = new char[4096];
        var line = new StringBuilder();
        void Flush()
        {
            text.AppendLine(line.ToString());
            onLine?.Invoke(line.ToString());
            line.Clear();
        }

        var read = reader.ReadAsync(buffer, 0, buffer.Length);
        while (true)
        {
            if (line.Length > 0 && await Task.WhenAny(read, Task.Delay(200)) != read)
                Flush();
            var count = await read;
            if (count == 0) break;
            foreach (var c in buffer.AsSpan(0, count))
            {
                if (c == '\n') Flush();
                else if (c != '\r') line.Append(c);
            }
            read = reader.ReadAsync(buffer, 0, buffer.Length);
        }
        if (line.Length > 0) Flush();
    }
}
