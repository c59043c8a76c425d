/*
 * Walks the user through a fixed series of console prompts and turns the answers into a
 * ProvisionRequest, or returns null to mean "do not provision". It picks the provider, then checks
 * credentials before asking anything else. It asks for region, resource type, the settings for
 * that type and a resource name. The name is checked against existing workspaces, the choices are
 * shown in a table, and the user must confirm. Only after confirmation does it fetch a VM image,
 * so declining never triggers that lookup.
 */
using Lorvivio.Spinup.Core.Interfaces;
using Lorvivio.Spinup.Core.Models;
using Lorvivio.Spinup.Core.Services;
using Spectre.Console;

namespace Lorvivio.Spinup.Cli.Wizards;

public class ProvisionWizard
{
    /// <summary>
    /// Used only to reject a resource name that already has a workspace.
    /// </summary>
    private readonly IWorkspaceManager _workspaceManager;

    public ProvisionWizard(IWorkspaceManager workspaceManager)
    {
        _workspaceManager = workspaceManager;
    }

    /// <summary>
    /// Returns null in three cases: missing credentials, a name already in use, or the user
    /// declining at the review step. A null image lookup result is not among them, since that still
    /// builds a request.
    /// </summary>
    public async Task<ProvisionRequest?> RunAsync()
    {
        AnsiConsole.MarkupLine("[bold cyan]Welcome to Spinup Interactive Provisioning![/]");
        AnsiConsole.WriteLine();

        // Select cloud provider
        var cloudProvider = AnsiConsole.Prompt(
            new SelectionPrompt<CloudProvider>()
                .Title("[bold]Select cloud provider:[/]")
                .AddChoices(
                    CloudProvider.AWS,
                    CloudProvider.Azure,
                    CloudProvider.GCP,
                    CloudProvider.DigitalOcean)
        );

        // Validate credentials
        var provider = CloudProviderFactory.GetProvider(cloudProvider);
        var hasCredentials = await provider.ValidateCredentialsAsync();

        // Stops before the region prompt, so a user without credentials is not asked anything
        // further; the help text depends on the provider chosen.
        if (!hasCredentials)
        {
            AnsiConsole.MarkupLine($"[red]Error: No credentials found for {cloudProvider}[/]");
            AnsiConsole.WriteLine();
            PrintCredentialsHelp(cloudProvider);
            return null;
        }

        AnsiConsole.MarkupLine($"[green]✓[/] {cloudProvider} credentials found");
        AnsiConsole.WriteLine();

        // Select region
        var regions = CloudRegions.Regions[cloudProvider];
        // The list shows "code - name", but only region.Code goes into the request and the image
        // lookup.
        var region = AnsiConsole.Prompt(
            new SelectionPrompt<RegionInfo>()
                .Title("[bold]Select region:[/]")
                .UseConverter(r => $"{r.Code} - {r.Name}")
                .AddChoices(regions)
        );

        // Select resource type
        var resourceType = AnsiConsole.Prompt(
            new SelectionPrompt<ResourceType>()
                .Title("[bold]Select resource type:[/]")
                .AddChoices(
                    ResourceType.VM,
                    ResourceType.Network,
                    ResourceType.LoadBalancer)
        );

        // Resource-specific configuration
        string? instanceType = null;
        // Only the fields for the chosen resource type are set; the rest stay null, which keeps
        // them out of both the summary table and the request.
        string? cidrBlock = null;
        List<string>? subnetCidrs = null;
        int? port = null;

        if (resourceType == ResourceType.VM)
        {
            var instanceTypes = InstanceTypes.Types[cloudProvider];
            var instanceChoice = AnsiConsole.Prompt(
                new SelectionPrompt<InstanceType>()
                    .Title("[bold]Select instance type:[/]")
                    .UseConverter(i => i.Name)
                    .AddChoices(instanceTypes)
            );
            // The list shows the friendly Name, while the provider-specific Code is what gets
            // stored.
            instanceType = instanceChoice.Code;
        }
        else if (resourceType == ResourceType.Network)
        {
            cidrBlock = AnsiConsole.Ask<string>("[bold]Enter CIDR block:[/]", "10.0.0.0/16");

            // Accepting leaves subnetCidrs null, so the subnets named in the question are not set
            // by this code; only a "no" answer fills in the two custom values.
            if (!AnsiConsole.Confirm("Use default subnets (10.0.1.0/24, 10.0.2.0/24)?", true))
            {
                var subnet1 = AnsiConsole.Ask<string>("[bold]Enter first subnet CIDR:[/]");
                var subnet2 = AnsiConsole.Ask<string>("[bold]Enter second subnet CIDR:[/]");
                subnetCidrs = new List<string> { subnet1, subnet2 };
            }
        }
        else if (resourceType == ResourceType.LoadBalancer)
        {
            // The prompt parses the answer as an int with 80 as the default; no port range is
            // enforced here.
            port = AnsiConsole.Ask<int>("[bold]Enter port:[/]", 80);
        }

        // Select resource name
        var resourceName = AnsiConsole.Ask<string>(
            "[bold]Enter resource name:[/]",
            $"{cloudProvider.ToString().ToLower()}-{resourceType.ToString().ToLower()}-{DateTime.Now:yyyyMMdd}"
        );

        // Check if resource already exists
        var existing = await _workspaceManager.GetWorkspaceAsync(resourceName);
        // A workspace found under this name means the name is taken, so the wizard ends without
        // building a request.
        if (existing != null)
        {
            AnsiConsole.MarkupLine($"[red]Error: Resource '{Markup.Escape(resourceName)}' already exists[/]");
            return null;
        }

        // Show summary
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[bold]Review your configuration:[/]");

        var table = new Table
        {
            Border = TableBorder.Rounded
        };
        table.AddColumn("Setting");
        table.AddColumn("Value");

        table.AddRow("Cloud Provider", cloudProvider.ToString());
        table.AddRow("Region", $"{region.Code} - {region.Name}");
        table.AddRow("Resource Type", resourceType.ToString());
        table.AddRow("Resource Name", Markup.Escape(resourceName));

        // Each optional row appears only when its value was set by the type-specific branch above.
        if (instanceType != null)
            table.AddRow("Instance Type", instanceType);

        if (cidrBlock != null)
            table.AddRow("CIDR Block", cidrBlock);

        if (port.HasValue)
            table.AddRow("Port", port.Value.ToString());

        AnsiConsole.Write(table);
        AnsiConsole.WriteLine();

        // Confirm
        if (!AnsiConsole.Confirm("[bold]Proceed with provisioning?[/]", true))
        {
            // Declining returns null, just like the error paths, so the caller sees the same
            // result.
            return null;
        }

        // Get default image ID for VMs
        string? imageId = null;
        // Runs after confirmation, so the provider's image lookup happens only when provisioning
        // will go ahead; it uses the selected region code.
        if (resourceType == ResourceType.VM)
        {
            imageId = await provider.GetDefaultImageIdAsync(region.Code);
        }

        // Create request
        return new ProvisionRequest
        {
            CloudProvider = cloudProvider,
            Region = region.Code,
            ResourceType = resourceType,
            ResourceName = resourceName,
            InstanceType = instanceType,
            ImageId = imageId,
            CidrBlock = cidrBlock,
            SubnetCidrs = subnetCidrs,
            Port = port,
            AutoApprove = true
        };
    }

    /// <summary>
    /// Prints setup hints for the four providers offered in the wizard; any other value falls
    /// through the switch and prints nothing.
    /// </summary>
    private static void PrintCredentialsHelp(CloudProvider provider)
    {
        switch (provider)
        {
            case CloudProvider.AWS:
                AnsiConsole.MarkupLine("[yellow]AWS credentials not found. Please configure credentials using one of:[/]");
                AnsiConsole.MarkupLine("  - AWS CLI: aws configure");
                AnsiConsole.MarkupLine("  - Environment variables: AWS_ACCESS_KEY_ID, AWS_SECRET_ACCESS_KEY");
                AnsiConsole.MarkupLine("  - Credentials file: ~/.aws/credentials");
                break;

            case CloudProvider.Azure:
                AnsiConsole.MarkupLine("[yellow]Azure credentials not found. Please configure credentials using one of:[/]");
                AnsiConsole.MarkupLine("  - Azure CLI: az login");
                AnsiConsole.MarkupLine("  - Environment variables: ARM_CLIENT_ID, ARM_CLIENT_SECRET, ARM_SUBSCRIPTION_ID, ARM_TENANT_ID");
                break;

            case CloudProvider.GCP:
                AnsiConsole.MarkupLine("[yellow]GCP credentials not found. Please configure credentials using one of:[/]");
                AnsiConsole.MarkupLine("  - gcloud CLI: gcloud auth application-default login");
                AnsiConsole.MarkupLine("  - Environment variable: GOOGLE_APPLICATION_CREDENTIALS (path to service account JSON)");
                break;

            case CloudProvider.DigitalOcean:
                AnsiConsole.MarkupLine("[yellow]Digital Ocean credentials not found. Please configure credentials using:[/]");
                AnsiConsole.MarkupLine("  - Environment variable: DIGITALOCEAN_TOKEN");
                break;
        }
    }
}
