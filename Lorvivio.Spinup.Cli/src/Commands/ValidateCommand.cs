/*
 * Prints a prerequisite report for the validate command and sets its exit code. It first awaits
 * the runner's Terraform version check, then gets each of four providers from the factory and
 * awaits its credential check in turn. Only the Terraform result affects the outcome, so missing
 * credentials never change the exit code.
 */
using System.CommandLine;
using Lorvivio.Spinup.Core.Interfaces;
using Lorvivio.Spinup.Core.Models;
using Lorvivio.Spinup.Core.Services;
using Spectre.Console;

namespace Lorvivio.Spinup.Cli.Commands;

public class ValidateCommand : Command
{
    public ValidateCommand(ITerraformRunner terraformRunner) : base("validate", "Check prerequisites and validate configuration")
    {
        this.SetHandler(async context =>
        {
            try
            {
                AnsiConsole.MarkupLine("[bold]Checking prerequisites...[/]");
                AnsiConsole.WriteLine();

                // Only the Terraform failure branch clears this flag.
                var allValid = true;

                // Check Terraform
                var (terraformValid, terraformVersion, terraformError) = await terraformRunner.ValidateTerraformVersionAsync();
                // A valid result with a null version still counts as a failure, printing the error
                // text or "Not installed" when the error is null.
                if (terraformValid && terraformVersion != null)
                {
                    AnsiConsole.MarkupLine($"[green]✓[/] Terraform: {terraformVersion}");
                }
                else
                {
                    AnsiConsole.MarkupLine($"[red]✗[/] Terraform: {terraformError ?? "Not installed"}");
                    AnsiConsole.MarkupLine("  Install Terraform >= 1.0.0 from: https://www.terraform.io/downloads");
                    allValid = false;
                }

                AnsiConsole.WriteLine();
                AnsiConsole.MarkupLine("[bold]Cloud Provider Credentials:[/]");

                // Check cloud provider credentials (optional)
                var providers = new[] { CloudProvider.Azure, CloudProvider.AWS, CloudProvider.GCP, CloudProvider.DigitalOcean };
                // Providers are checked one after another, so an exception here skips the
                // remaining providers and the summary and goes to the catch block.
                foreach (var provider in providers)
                {
                    var cloudProvider = CloudProviderFactory.GetProvider(provider);
                    var hasCredentials = await cloudProvider.ValidateCredentialsAsync();
                    // A missing credential is only shown in yellow and does not clear allValid.
                    if (hasCredentials)
                    {
                        AnsiConsole.MarkupLine($"[green]✓[/] {provider}: Credentials found");
                    }
                    else
                    {
                        AnsiConsole.MarkupLine($"[yellow]○[/] {provider}: No credentials found");
                    }
                }

                AnsiConsole.WriteLine();

                if (allValid)
                {
                    AnsiConsole.MarkupLine("[green]All required prerequisites are met![/]");
                    context.ExitCode = 0;
                }
                else
                {
                    AnsiConsole.MarkupLine("[yellow]Some prerequisites are missing. Please address them before provisioning.[/]");
                    context.ExitCode = 1;
                }
            }
            catch (Exception ex)
            {
                // Any thrown exception gives exit code 1, the same as a failed Terraform check.
                AnsiConsole.MarkupLine($"[red]Error: {Markup.Escape(ex.Message)}[/]");
                context.ExitCode = 1;
            }
        });
    }
}
