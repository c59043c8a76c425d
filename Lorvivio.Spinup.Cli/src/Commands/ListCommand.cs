/*
 * Defines the "list" subcommand, which reads all workspaces from the workspace manager and prints
 * them as a table with a total count. No resources is a normal result with exit code 0, while any
 * exception during reading or printing gives exit code 1.
 */
using System.CommandLine;
using Lorvivio.Spinup.Core.Interfaces;
using Lorvivio.Spinup.Core.Models;
using Spectre.Console;

namespace Lorvivio.Spinup.Cli.Commands;

public class ListCommand : Command
{
    public ListCommand(IWorkspaceManager workspaceManager)
        : base("list", "List all provisioned resources")
    {
        this.SetHandler(async (context) =>
        {
            try
            {
                var workspaces = await workspaceManager.ListWorkspacesAsync();

                // An empty store prints a notice and exits with 0 rather than showing an empty
                // table.
                if (!workspaces.Any())
                {
                    AnsiConsole.MarkupLine("[yellow]No resources found.[/]");
                    context.ExitCode = 0;
                    return;
                }

                var table = new Table();

                table.AddColumn(new TableColumn("[bold]Name[/]"));
                table.AddColumn(new TableColumn("[bold]Provider[/]"));
                table.AddColumn(new TableColumn("[bold]Region[/]"));
                table.AddColumn(new TableColumn("[bold]Type[/]"));
                table.AddColumn(new TableColumn("[bold]Created[/]"));
                table.AddColumn(new TableColumn("[bold]Resource ID[/]"));

                foreach (var ws in workspaces)
                {
                    // CreatedAt is trimmed to the minute, and a workspace without a ResourceId
                    // shows "N/A".
                    table.AddRow(
                        ws.Name,
                        ws.CloudProvider.ToString(),
                        ws.Region,
                        ws.ResourceType.ToString(),
                        ws.CreatedAt.ToString("yyyy-MM-dd HH:mm"),
                        ws.ResourceId ?? "N/A"
                    );
                }

                AnsiConsole.Write(table);
                AnsiConsole.WriteLine();
                // The total counts workspaces listed above, one row each.
                AnsiConsole.MarkupLine($"[grey]Total: {workspaces.Count} resource(s)[/]");

                context.ExitCode = 0;
            }
            catch (Exception ex)
            {
                AnsiConsole.MarkupLine($"[red]Error: {Markup.Escape(ex.Message)}[/]");
                context.ExitCode = 1;
            }
        });
    }
}
