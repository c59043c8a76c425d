namespace Lorvivio.Spinup.Core.Interfaces;

/// <summary>
/// Interface for running external processes.
/// </summary>
public interface IProcessRunner
{
    /// <summary>
    /// Runs a process and captures the output.
    /// </summary>
    Task<(int ExitCode, string Output, string Error)> RunAsync(
        string fileName,
        string arguments,
        string workingDirectory,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs a process and streams output in real-time.
    /// </summary>
    Task<(int ExitCode, string Output, string Error)> RunWithRealtimeOutputAsync(
        string fileName,
        string arguments,
        string workingDirectory,
        Action<string>? onOutput = null,
        Action<string>? onError = null,
        CancellationToken cancellationToken = default);
}
