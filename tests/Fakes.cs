/*
 * Test doubles for the two seams the Core services take: a process runner that answers every
 * call with a fixed result, and a Terraform runner that records its steps and fails on one.
 */
using Lorvivio.Spinup.Core.Interfaces;
using Lorvivio.Spinup.Core.Models;

namespace Lorvivio.Spinup.Tests;

internal sealed class FakeProcessRunner(int exitCode, string output) : IProcessRunner
{
    public Task<(int ExitCode, string Output, string Error)> RunAsync(string fileName, string arguments, string workingDirectory, CancellationToken cancellationToken = default) =>
        Task.FromResult((exitCode, output, ""));

    /// <summary>
    /// The realtime variant never calls either callback and answers exactly as RunAsync, so nothing
    /// is streamed.
    /// </summary>
    public Task<(int ExitCode, string Output, string Error)> RunWithRealtimeOutputAsync(string fileName, string arguments, string workingDirectory,
        Action<string>? onOutput = null, Action<string>? onError = null, CancellationToken cancellationToken = default) =>
        RunAsync(fileName, arguments, workingDirectory, cancellationToken);
}

/// <summary>
/// Records every Terraform step by name in Calls, in the order they run, and fails only the step
/// whose name equals FailOn; the install and version checks always succeed.
/// </summary>
internal sealed class FakeTerraformRunner : ITerraformRunner
{
    /// <summary>
    /// Compared with the step names "init", "plan", "apply" and "destroy"; null or any other text
    /// lets every step succeed.
    /// </summary>
    public string? FailOn { get; init; }
    public List<string> Calls { get; } = [];

    private Task<TerraformResult> Step(string name)
    {
        Calls.Add(name);
        // A failing step reports exit code 1 and the error "<step> failed", for example "plan
        // failed", which tests compare word for word.
        var ok = name != FailOn;
        return Task.FromResult(new TerraformResult { Success = ok, ExitCode = ok ? 0 : 1, Error = ok ? "" : $"{name} failed" });
    }

    public Task<bool> IsTerraformInstalledAsync() => Task.FromResult(true);
    public Task<string?> GetTerraformVersionAsync() => Task.FromResult<string?>("Terraform v1.9.0");
    public Task<(bool IsValid, string? Version, string? Error)> ValidateTerraformVersionAsync() => Task.FromResult<(bool, string?, string?)>((true, "v1.9.0", null));
    public Task<TerraformResult> InitAsync(string workspacePath, CancellationToken cancellationToken = default) => Step("init");
    public Task<TerraformResult> PlanAsync(string workspacePath, CancellationToken cancellationToken = default) => Step("plan");
    public Task<TerraformResult> ApplyAsync(string workspacePath, bool autoApprove = false, CancellationToken cancellationToken = default) => Step("apply");
    public Task<TerraformResult> DestroyAsync(string workspacePath, bool autoApprove = false, CancellationToken cancellationToken = default) => Step("destroy");
    /// <summary>
    /// Outputs are always an empty dictionary, so ProvisionService stores an empty set after a
    /// successful apply.
    /// </summary>
    public Task<Dictionary<string, string>> GetOutputsAsync(string workspacePath, CancellationToken cancellationToken = default) => Task.FromResult(new Dictionary<string, string>());
}
