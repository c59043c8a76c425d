/*
 * Runs the terraform executable through an injected process runner and wraps its exit code,
 * standard output and error text in results. Init, plan, apply and destroy stream each line to the
 * console, indented, with error lines prefixed. Plan saves a plan file named tfplan in the
 * workspace, which apply then reads, so plan must run first in the same workspace. A successful
 * apply is followed by an output query whose values are flattened to strings. The version checks
 * run in the current directory and turn exceptions into false or null.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Lorvivio.Spinup.Core.Interfaces;
using Lorvivio.Spinup.Core.Models;

namespace Lorvivio.Spinup.Core.Services;

/// <summary>
/// Service for running Terraform commands
/// </summary>
public class TerraformRunner : ITerraformRunner
{
    private readonly IProcessRunner _processRunner;

    public TerraformRunner(IProcessRunner processRunner)
    {
        _processRunner = processRunner;
    }

    /// <summary>
    /// Check if Terraform is installed and accessible
    /// </summary>
    public async Task<bool> IsTerraformInstalledAsync()
    {
        try
        {
            // A non-zero exit or any exception, such as the executable not being found, counts as
            // not installed.
            var (exitCode, _, _) = await _processRunner.RunAsync("terraform", "version", Environment.CurrentDirectory);
            return exitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Get the installed Terraform version
    /// </summary>
    public async Task<string?> GetTerraformVersionAsync()
    {
        try
        {
            var (exitCode, output, _) = await _processRunner.RunAsync("terraform", "version", Environment.CurrentDirectory);
            if (exitCode == 0 && !string.IsNullOrWhiteSpace(output))
            {
                // Take the first line of the output (e.g., "Terraform v1.6.0")
                var lines = output.Split('\n');
                // The first line is kept: "Terraform v1.6.0\non linux_amd64" gives "Terraform
                // v1.6.0", and Trim also drops a trailing carriage return.
                return lines[0].Trim();
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Validate Terraform version meets minimum requirements
    /// </summary>
    public async Task<(bool IsValid, string? Version, string? Error)> ValidateTerraformVersionAsync()
    {
        try
        {
            // The version command runs twice: once here and again in GetTerraformVersionAsync.
            if (!await IsTerraformInstalledAsync())
            {
                return (false, null, "Terraform is not installed or not in PATH");
            }

            var version = await GetTerraformVersionAsync();
            if (string.IsNullOrEmpty(version))
            {
                return (false, null, "Could not determine Terraform version");
            }

            // Parse version number from string like "Terraform v1.6.0"
            var versionMatch = Regex.Match(version, @"v?(\d+\.\d+\.\d+)");
            if (!versionMatch.Success)
            {
                return (false, version, "Could not parse Terraform version");
            }

            // The regex captures the first x.y.z, so "Terraform v1.6.0" gives 1.6.0. Version
            // compares each component numerically, so 1.10.0 passes and 0.15.5 falls below 1.0.0.
            var terraformVersion = new Version(versionMatch.Groups[1].Value);
            var minimumVersion = new Version(1, 0, 0);

            if (terraformVersion < minimumVersion)
            {
                return (false, version, $"Terraform version {terraformVersion} is below minimum required version {minimumVersion}");
            }

            return (true, version, null);
        }
        catch (Exception ex)
        {
            // Any unexpected exception, for example a component too large for Version, becomes a
            // failed tuple instead of propagating.
            return (false, null, $"Error validating Terraform version: {ex.Message}");
        }
    }

    /// <summary>
    /// Initialize a Terraform workspace
    /// </summary>
    public async Task<TerraformResult> InitAsync(string workspacePath, CancellationToken cancellationToken = default)
    {
        // Output is streamed line by line as it arrives, and the token lets the caller stop a long
        // init.
        var (exitCode, output, error) = await _processRunner.RunWithRealtimeOutputAsync(
            "terraform",
            "init",
            workspacePath,
            msg => Console.WriteLine($"  {msg}"),
            msg => Console.WriteLine($"  [ERROR] {msg}"),
            cancellationToken);

        return new TerraformResult
        {
            Success = exitCode == 0,
            ExitCode = exitCode,
            Output = output,
            Error = error
        };
    }

    /// <summary>
    /// Create a Terraform plan
    /// </summary>
    public async Task<TerraformResult> PlanAsync(string workspacePath, CancellationToken cancellationToken = default)
    {
        // The -out=tfplan argument saves the plan under that relative name in workspacePath, and
        // ApplyAsync reads the same name, so both calls need the same path.
        var (exitCode, output, error) = await _processRunner.RunWithRealtimeOutputAsync(
            "terraform",
            "plan -out=tfplan",
            workspacePath,
            msg => Console.WriteLine($"  {msg}"),
            msg => Console.WriteLine($"  [ERROR] {msg}"),
            cancellationToken);

        return new TerraformResult
        {
            Success = exitCode == 0,
            ExitCode = exitCode,
            Output = output,
            Error = error
        };
    }

    /// <summary>
    /// Apply a Terraform plan
    /// </summary>
    public async Task<TerraformResult> ApplyAsync(string workspacePath, bool autoApprove = false, CancellationToken cancellationToken = default)
    {
        // The flag only adds -auto-approve before the saved plan name in the arguments.
        var command = autoApprove ? "apply -auto-approve tfplan" : "apply tfplan";
        var (exitCode, output, error) = await _processRunner.RunWithRealtimeOutputAsync(
            "terraform",
            command,
            workspacePath,
            msg => Console.WriteLine($"  {msg}"),
            msg => Console.WriteLine($"  [ERROR] {msg}"),
            cancellationToken);

        // Get outputs if apply succeeded
        Dictionary<string, string>? outputs = null;
        // Outputs are fetched only after a successful apply; on failure Outputs stays null, unlike
        // the empty dictionary GetOutputsAsync returns when there are none.
        if (exitCode == 0)
        {
            outputs = await GetOutputsAsync(workspacePath, cancellationToken);
        }

        return new TerraformResult
        {
            Success = exitCode == 0,
            ExitCode = exitCode,
            Output = output,
            Error = error,
            Outputs = outputs
        };
    }

    /// <summary>
    /// Destroy resources managed by Terraform
    /// </summary>
    public async Task<TerraformResult> DestroyAsync(string workspacePath, bool autoApprove = false, CancellationToken cancellationToken = default)
    {
        // Destroy works from current state rather than the saved plan; without -auto-approve,
        // terraform asks for confirmation itself.
        var command = autoApprove ? "destroy -auto-approve" : "destroy";
        var (exitCode, output, error) = await _processRunner.RunWithRealtimeOutputAsync(
            "terraform",
            command,
            workspacePath,
            msg => Console.WriteLine($"  {msg}"),
            msg => Console.WriteLine($"  [ERROR] {msg}"),
            cancellationToken);

        return new TerraformResult
        {
            Success = exitCode == 0,
            ExitCode = exitCode,
            Output = output,
            Error = error
        };
    }

    /// <summary>
    /// Get Terraform outputs as JSON
    /// </summary>
    public async Task<Dictionary<string, string>?> GetOutputsAsync(string workspacePath, CancellationToken cancellationToken = default)
    {
        // The result is never null despite the nullable signature: errors yield an empty or partly
        // filled dictionary.
        var outputs = new Dictionary<string, string>();

        try
        {
            var (exitCode, output, error) = await _processRunner.RunAsync(
                "terraform",
                "output -json",
                workspacePath,
                cancellationToken);

            // The JSON is an object keyed by output name; each entry holds a "value" field
            // alongside type and sensitivity data.
            if (exitCode == 0 && !string.IsNullOrWhiteSpace(output))
            {
                // Parse JSON output
                var json = System.Text.Json.JsonDocument.Parse(output);
                foreach (var prop in json.RootElement.EnumerateObject())
                {
                    if (prop.Value.TryGetProperty("value", out var valueProp))
                    {
                        outputs[prop.Name] = valueProp.ToString();
                    }
                }
            }
        }
        catch
        {
            // Ignore errors when getting outputs
        }

        // If parsing fails partway, the entries added before the error are still returned.
        return outputs;
    }
}
