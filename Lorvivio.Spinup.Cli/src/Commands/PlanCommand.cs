/*
 * Defines the "plan" subcommand, which asks ProvisionService for a Terraform plan of a named
 * resource without applying it. It follows the destroy command's order: validate the name, check
 * that Terraform is installed, then run. It asks no confirmation, since nothing is changed. Exit
 * code 0 means the plan succeeded; every other path returns 1.
 */
using System.CommandLine;
using Lorvivio.Spinup.Core.Services;
using Lorvivio.Spinup.Core.Interfaces;
using Spectre.Console;

namespace Lorvivio.Spinup.Cli.Commands;

public class PlanCommand : Command
{
    public PlanCommand(ProvisionService provisionService, ITerraformRunner terraformRunner)
        : base("plan", "Show Terraform plan for a resource without applying")
    {
        var nameOption = new Option<string>(
            name: "--name",
            description: "Resource name to plan")
        {
            IsRequired = true
        };
        nameOption.AddAlias("-n");

        AddOption(nameOption);

        this.SetHandler(async (context) =>
        {
            var name = context.ParseResult.GetValueForOption(nameOption);

            // IsRequired already makes the parser reject a missing option; this covers an empty
            // value.
            if (string.IsNullOrEmpty(name))
            {
                AnsiConsole.MarkupLine("[red]Error: --name is required[/]");
                context.ExitCode = 1;
                return;
            }

            try
            {
                // Check if Terraform is installed
                var tfInstalled = await terraformRunner.IsTerraformInstalledAsync();
                // Checked first so a missing Terraform binary gives a clear message instead of a
                // failure inside the plan call.
                if (!tfInstalled)
                {
                    AnsiConsole.MarkupLine("[red]Error: Terraform is not installed or not in PATH[/]");
                    AnsiConsole.MarkupLine("\nPlease install Terraform from: https://www.terraform.io/downloads");
                    context.ExitCode = 1;
                    return;
                }

                var cancellationToken = context.GetCancellationToken();
                // The invocation's cancellation token lets Ctrl+C stop a long-running plan.
                var result = await provisionService.PlanAsync(name, cancellationToken);

                if (result.Success)
                {
                    AnsiConsole.MarkupLine($"[green]✓ Plan generated successfully[/]");
                    context.ExitCode = 0;
                }
                else
                {
                    AnsiConsole.MarkupLine($"[red]✗ Plan failed[/]");
                    // The error text is printed only when the result carries one; the exit code is
                    // 1 either way.
                    if (!string.IsNullOrEmpty(result.Error))
                    {
                        AnsiConsole.MarkupLine($"[red]{Markup.Escape(result.Error)}[/]");
                    }
                    context.ExitCode = 1;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the installation check or the plan call are reduced to their
                // message with exit code 1.
                AnsiConsole.MarkupLine($"[red]Error: {Markup.Escape(ex.Message)}[/]");
                context.ExitCode = 1;
            }
        });
    }
}
