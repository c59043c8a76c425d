/*
 * Builds the service graph once and hands it to every subcommand, then lets System.CommandLine
 * parse the arguments and run the matching command. A single TerraformRunner and WorkspaceManager
 * are shared across commands, so they all work on the same workspace store. Main returns the
 * chosen command's exit code.
 */
using System.CommandLine;
using Lorvivio.Spinup.Cli.Commands;
using Lorvivio.Spinup.Core.Services;

namespace Lorvivio.Spinup.Cli;

class Program
{
    static async Task<int> Main(string[] args)
    {
        // Create services
        var terraformRunner = new TerraformRunner(new ProcessRunner());
        var workspaceManager = new WorkspaceManager();
        // ProvisionService wraps the same runner and workspace manager that are also passed
        // straight to several commands below.
        var provisionService = new ProvisionService(terraformRunner, workspaceManager);

        // Create root command
        var rootCommand = new RootCommand("Spinup - Simple cloud infrastructure provisioning with Terraform");

        // Add commands
        rootCommand.AddCommand(new ProvisionCommand(provisionService, terraformRunner, workspaceManager));
        rootCommand.AddCommand(new ListCommand(workspaceManager));
        rootCommand.AddCommand(new DestroyCommand(provisionService, terraformRunner));
        rootCommand.AddCommand(new PlanCommand(provisionService, terraformRunner));
        rootCommand.AddCommand(new ValidateCommand(terraformRunner));
        // The stack command is built by a static factory and gets none of the shared services
        // above.
        rootCommand.AddCommand(StackCommand.Create());

        // Execute
        return await rootCommand.InvokeAsync(args);
    }
}
