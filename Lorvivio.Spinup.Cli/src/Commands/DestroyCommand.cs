/*
 * Defines the "destroy" subcommand, which tears down a named resource through ProvisionService.
 * The handler checks the name, then checks that Terraform is installed, then asks for confirmation
 * unless auto-approve is set, and only then calls DestroyAsync. Exit code 0 means destroyed or
 * cancelled by the user; 1 means bad input, no Terraform, a failed result or an exception.
 */
using System.CommandLine;
using Lorvivio.Spinup.Core.Services;
using Lorvivio.Spinup.Core.Interfaces;
using Spectre.Console;

namespace Lorvivio.Spinup.Cli.Commands;

public class DestroyCommand : Command
{
    public DestroyCommand(ProvisionService provisionService, ITerraformRunner terraformRunner)
        : base("destroy", "Destroy a provisioned resource")
    {
        var nameOption = new Option<string>(
            name: "--name",
            description: "Resource name to destroy")
        {
            IsRequired = true
        };
        nameOption.AddAlias("-n");

        var autoApproveOption = new Option<bool>(
            name: "--auto-approve",
            description: "Automatically approve destruction without confirmation");
        autoApproveOption.AddAlias("-y");

        AddOption(nameOption);
        AddOption(autoApproveOption);

        this.SetHandler(async (context) =>
        {
            var name = context.ParseResult.GetValueForOption(nameOption);
            var autoApprove = context.ParseResult.GetValueForOption(autoApproveOption);

            // The parser already rejects a missing --name because of IsRequired; this catches an
            // empty value such as --name "".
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
                // Checked before the confirmation prompt, so the user is not asked to confirm a
                // destroy that cannot run.
                if (!tfInstalled)
                {
                    AnsiConsole.MarkupLine("[red]Error: Terraform is not installed or not in PATH[/]");
                    AnsiConsole.MarkupLine("\nPlease install Terraform from: https://www.terraform.io/downloads");
                    context.ExitCode = 1;
                    return;
                }

                if (!autoApprove)
                {
                    // Defaults to false, so just pressing Enter cancels.
                    var confirm = AnsiConsole.Confirm($"[yellow]Are you sure you want to destroy '{Markup.Escape(name)}'?[/]", false);
                    if (!confirm)
                    {
                        AnsiConsole.MarkupLine("[yellow]Cancelled.[/]");
                        // A cancel is a normal outcome and exits with 0, not an error code.
                        context.ExitCode = 0;
                        return;
                    }
                }

                AnsiConsole.MarkupLine($"[bold]Destroying resource: {Markup.Escape(name)}[/]");
                AnsiConsole.WriteLine();

                var cancellationToken = context.GetCancellationToken();
                // autoApprove is forwarded as given, and the token from the invocation context
                // lets Ctrl+C cancel the running destroy.
                var result = await provisionService.DestroyAsync(name, autoApprove, cancellationToken);

                if (result.Success)
                {
                    AnsiConsole.MarkupLine("[green]✓ Resource destroyed successfully![/]");
                    context.ExitCode = 0;
                }
                else
                {
                    AnsiConsole.MarkupLine($"[red]✗ Destruction failed[/]");
                    // An empty or null Error still yields exit code 1, just without the extra
                    // message.
                    if (!string.IsNullOrEmpty(result.Error))
                    {
                        AnsiConsole.MarkupLine($"[red]{Markup.Escape(result.Error)}[/]");
                    }
                    context.ExitCode = 1;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the Terraform check or the destroy call ends up here as a
                // one-line message and exit code 1.
                AnsiConsole.MarkupLine($"[red]Error: {Markup.Escape(ex.Message)}[/]");
                context.ExitCode = 1;
            }
        });
    }
}
