/*
 * Implements the provision command: the constructor registers its options and a handler that turns
 * them into a ProvisionRequest and hands it to ProvisionService. The handler first checks that
 * Terraform is installed. If cloud, region, resource or name is missing it runs the interactive
 * wizard; otherwise it parses the options directly and fills in security options and a default
 * image for VMs. Credentials are checked for the chosen provider before ProvisionAsync is called,
 * and any outputs are rendered as Spectre.Console panels. The handler sets exit code 0 on success
 * or wizard cancellation and 1 on every error path, including any exception.
 */
using System.CommandLine;
using Lorvivio.Spinup.Cli.Wizards;
using Lorvivio.Spinup.Core.Interfaces;
using Lorvivio.Spinup.Core.Models;
using Lorvivio.Spinup.Core.Services;
using Spectre.Console;

namespace Lorvivio.Spinup.Cli.Commands;

/// <summary>
/// The constructor's three dependencies are not stored in fields; the handler lambda captures them,
/// so they live as long as the command.
/// </summary>
public class ProvisionCommand : Command
{
    /// <summary>
    /// The workspace manager is used twice: it is passed to the wizard, and it is used to print the
    /// workspace path after a VM is provisioned.
    /// </summary>
    public ProvisionCommand(ProvisionService provisionService, ITerraformRunner terraformRunner, IWorkspaceManager workspaceManager) : base("provision", "Provision a new cloud resource (VM, Network, or Load Balancer)")
    {
        var cloudOption = new Option<string>(
            ["--cloud", "-c"],
            "Cloud provider (aws, azure, gcp, digitalocean)");

        var regionOption = new Option<string>(
            ["--region", "-r"],
            "Cloud region");

        var resourceOption = new Option<string>(
            "--resource",
            "Resource type (vm, network, loadbalancer)");

        var nameOption = new Option<string>(
            ["--name", "-n"],
            "Resource name");

        // Both aliases bind to the same value, so --size and --instance-type are interchangeable.
        var instanceTypeOption = new Option<string>(
            ["--instance-type", "--size"],
            "Instance type/size (e.g., t3.medium, Standard_B2s)");

        // A bool option reads as false when the flag is absent, so provisioning asks for
        // confirmation unless -y is given.
        var autoApproveOption = new Option<bool>(
            ["--auto-approve", "-y"],
            "Automatically approve changes without confirmation");

        var cidrOption = new Option<string>(
            "--cidr",
            "CIDR block for network (e.g., 10.0.0.0/16)");

        // Nullable so that an omitted port reaches the request as null rather than 0.
        var portOption = new Option<int?>(
            "--port",
            "Port for load balancer");

        var skipSecurityOption = new Option<bool>(
            ["--skip-security", "--no-hardening"],
            "Skip security hardening (not recommended for production)");

        // GetSecurityOptions reads this value case-insensitively. It also accepts "max" and
        // "none", and any other value or no value falls back to the default preset.
        var securityLevelOption = new Option<string>(
            "--security-level",
            "Security hardening level: minimal, default, maximum");

        // Only applied when it is between 1 and 65535; other values keep the preset's port.
        var sshPortOption = new Option<int?>(
            "--ssh-port",
            "Custom SSH port (default: 22)");

        // The handler reads values by passing these same Option instances to GetValueForOption, so
        // an option must be both registered here and kept in its local variable.
        AddOption(cloudOption);
        AddOption(regionOption);
        AddOption(resourceOption);
        AddOption(nameOption);
        AddOption(instanceTypeOption);
        AddOption(autoApproveOption);
        AddOption(cidrOption);
        AddOption(portOption);
        AddOption(skipSecurityOption);
        AddOption(securityLevelOption);
        AddOption(sshPortOption);

        // The context-based handler is used so it can set ExitCode and get the cancellation token
        // tied to the console.
        this.SetHandler(async (context) =>
        {
            var cloud = context.ParseResult.GetValueForOption(cloudOption);
            var region = context.ParseResult.GetValueForOption(regionOption);
            var resource = context.ParseResult.GetValueForOption(resourceOption);
            var name = context.ParseResult.GetValueForOption(nameOption);
            var instanceType = context.ParseResult.GetValueForOption(instanceTypeOption);
            var autoApprove = context.ParseResult.GetValueForOption(autoApproveOption);
            var cidr = context.ParseResult.GetValueForOption(cidrOption);
            var port = context.ParseResult.GetValueForOption(portOption);
            var skipSecurity = context.ParseResult.GetValueForOption(skipSecurityOption);
            var securityLevel = context.ParseResult.GetValueForOption(securityLevelOption);
            var sshPort = context.ParseResult.GetValueForOption(sshPortOption);

            try
            {
                // Check Terraform installation
                AnsiConsole.MarkupLine("[bold]Checking prerequisites...[/]");
                
                // Runs before mode selection, so the wizard is never shown when Terraform is
                // missing.
                if (!await terraformRunner.IsTerraformInstalledAsync())
                {
                    AnsiConsole.MarkupLine("[red]Error: Terraform is not installed or not in PATH[/]");
                    AnsiConsole.MarkupLine("\nPlease install Terraform from: https://www.terraform.io/downloads");
                    context.ExitCode = 1;
                    return;
                }

                var terraformVersion = await terraformRunner.GetTerraformVersionAsync();
                AnsiConsole.MarkupLine($"[green]✓[/] Terraform found: {terraformVersion}");
                AnsiConsole.WriteLine();

                ProvisionRequest request;

                // Check if we should use wizard mode or direct mode
                if (string.IsNullOrEmpty(cloud) || string.IsNullOrEmpty(region) || 
                    string.IsNullOrEmpty(resource) || string.IsNullOrEmpty(name))
                {
                    // Wizard mode for missing options
                    var wizard = new ProvisionWizard(workspaceManager);
                    // Wizard mode starts when any of the four required options is empty, even if
                    // the others were given. Values passed on the command line are not handed to
                    // the wizard; the request comes entirely from RunAsync.
                    var wizardRequest = await wizard.RunAsync();

                    // A null request means the user cancelled, which counts as success (exit 0).
                    if (wizardRequest == null)
                    {
                        AnsiConsole.MarkupLine("[yellow]Provisioning cancelled.[/]");
                        context.ExitCode = 0;
                        return;
                    }

                    request = wizardRequest;
                }
                else
                {
                    // Direct mode with all options provided
                    if (!Enum.TryParse<CloudProvider>(cloud, true, out var cloudProvider))
                    {
                        // TryParse is called with ignoreCase true, so "AWS" and "aws" both match a
                        // CloudProvider member name.
                        AnsiConsole.MarkupLine($"[red]Error: Invalid cloud provider '{cloud}'. Valid options: aws, azure, gcp, digitalocean[/]");
                        context.ExitCode = 1;
                        return;
                    }

                    if (!Enum.TryParse<ResourceType>(resource, true, out var resourceType))
                    {
                        AnsiConsole.MarkupLine($"[red]Error: Invalid resource type '{resource}'. Valid options: vm, network, loadbalancer[/]");
                        context.ExitCode = 1;
                        return;
                    }

                    // Build security hardening options for VMs
                    SecurityHardeningOptions? securityOptions = null;
                    // Hardening options are built only for VMs without --skip-security. Networks,
                    // load balancers and skipped VMs get a null SecurityHardening.
                    if (!skipSecurity && resourceType == ResourceType.VM)
                    {
                        securityOptions = GetSecurityOptions(securityLevel, sshPort);
                    }

                    // In this branch region and name are non-empty, because the mode check above
                    // sent empty values to the wizard.
                    request = new ProvisionRequest
                    {
                        CloudProvider = cloudProvider,
                        Region = region,
                        ResourceType = resourceType,
                        ResourceName = name,
                        InstanceType = instanceType,
                        CidrBlock = cidr,
                        Port = port,
                        AutoApprove = autoApprove,
                        SkipSecurityHardening = skipSecurity,
                        SecurityHardening = securityOptions
                    };

                    // Set default image ID for VMs
                    if (resourceType == ResourceType.VM)
                    {
                        // The default image is resolved per region, and only in direct mode; a
                        // wizard request is used as returned.
                        var imageProvider = CloudProviderFactory.GetProvider(cloudProvider);
                        request.ImageId = await imageProvider.GetDefaultImageIdAsync(region);
                    }
                }

                // Validate cloud credentials
                var cloudProviderImpl = CloudProviderFactory.GetProvider(request.CloudProvider);
                // Both modes reach this check, so a wizard-built request is validated for
                // credentials too.
                var isValid = await cloudProviderImpl.ValidateCredentialsAsync();

                if (!isValid)
                {
                    AnsiConsole.MarkupLine($"[red]Error: No credentials found for {request.CloudProvider}[/]");
                    AnsiConsole.WriteLine();
                    // Prints setup steps for the specific provider before exiting with code 1.
                    PrintCredentialsHelp(request.CloudProvider);
                    context.ExitCode = 1;
                    return;
                }

                // Provision resource
                AnsiConsole.MarkupLine($"[bold cyan]Provisioning {request.ResourceType} on {request.CloudProvider}...[/]");
                AnsiConsole.WriteLine();

                // Passing the context's token lets console cancellation reach the provisioning
                // run.
                var result = await provisionService.ProvisionAsync(request, context.GetCancellationToken());

                if (result.Success)
                {
                    AnsiConsole.MarkupLine("[green]✓ Resource provisioned successfully![/]");
                    AnsiConsole.WriteLine();

                    // With null or empty outputs only the success line is printed; the VM access
                    // panels are skipped as well, since they are nested here.
                    if (result.Outputs != null && result.Outputs.Any())
                    {
                        var outputDisplay = GenerateOutputDisplay(result.Outputs, request.ResourceType, request.CloudProvider);
                        
                        var panel = new Panel(outputDisplay)
                        {
                            Header = new PanelHeader(" Resource Information ")
                            {
                                Justification = Justify.Left
                            },
                            Border = BoxBorder.Rounded,
                            BorderStyle = new Style(Color.Green)
                        };

                        AnsiConsole.Write(panel);
                        AnsiConsole.WriteLine();
                        
                        // Special handling for VM access
                        if (request.ResourceType == ResourceType.VM)
                        {
                            // The request is passed along so the method can tell an explicitly
                            // skipped hardening apart from hardening that simply produced no
                            // output.
                            DisplayVmAccessInstructions(result.Outputs, request.CloudProvider, request.ResourceName, workspaceManager, request);
                        }
                    }
                    
                    context.ExitCode = 0;
                }
                else
                {
                    AnsiConsole.MarkupLine($"[red]✗ Provisioning failed[/]");
                    if (!string.IsNullOrEmpty(result.Error))
                    {
                        // Printed only when the service supplied an error text; otherwise the bare
                        // failure line stands alone.
                        AnsiConsole.MarkupLine($"[red]{Markup.Escape(result.Error)}[/]");
                    }
                    context.ExitCode = 1;
                }
            }
            catch (Exception ex)
            {
                // Catches exceptions from every step, including the Terraform check, the wizard
                // and the image lookup, and reduces them to a single message with exit code 1.
                AnsiConsole.MarkupLine($"[red]Error: {Markup.Escape(ex.Message)}[/]");
                context.ExitCode = 1;
            }
        });
    }

    /// <summary>
    /// Generate security hardening options based on security level
    /// </summary>
    private static SecurityHardeningOptions GetSecurityOptions(string? level, int? sshPort)
    {
        // A null level makes the switch input null, which falls to the default arm. For example,
        // "MAX" lowercases to "max" and selects Maximum, while "none" selects the None preset even
        // though --skip-security was not given.
        var options = level?.ToLowerInvariant() switch
        {
            "minimal" => SecurityHardeningOptions.Minimal,
            "maximum" or "max" => SecurityHardeningOptions.Maximum,
            "none" => SecurityHardeningOptions.None,
            _ => SecurityHardeningOptions.Default
        };

        // Port 0 or 70000 fails the range check and is ignored, leaving the preset's SshPort
        // unchanged.
        if (sshPort.HasValue && sshPort.Value > 0 && sshPort.Value <= 65535)
        {
            options.SshPort = sshPort.Value;
        }

        return options;
    }

    /// <summary>
    /// Builds one markup line per output, ordered by GetOutputPriority and joined with newlines for
    /// the panel body.
    /// </summary>
    private static string GenerateOutputDisplay(Dictionary<string, string> outputs, ResourceType resourceType, CloudProvider provider)
    {
        var lines = new List<string>();
        
        // Organize outputs by priority for display
        var orderedOutputs = outputs.OrderBy(o => GetOutputPriority(o.Key));
        
        // OrderBy is a stable sort, so outputs with equal priority (all unknown keys share 99)
        // keep the dictionary's enumeration order.
        foreach (var output in orderedOutputs)
        {
            var key = FormatOutputKey(output.Key);
            // Long values are capped at 80 characters. For example, a 100-character value becomes
            // its first 77 characters plus "...", which is 80 in total.
            var value = output.Value.Length > 80 ? output.Value.Substring(0, 77) + "..." : output.Value;
            // The display key is left-aligned and padded to 20 characters so the values line up in
            // a column.
            lines.Add($"[cyan]{key,-20}[/] [white]{Markup.Escape(value)}[/]");
        }

        return string.Join("\n", lines);
    }

    /// <summary>
    /// Lower numbers are listed first; the key is lowercased, so "Public_IP" ranks like
    /// "public_ip". Keys not listed get 99 and sort after all known ones.
    /// </summary>
    private static int GetOutputPriority(string key)
    {
        return key.ToLowerInvariant() switch
        {
            "public_ip" => 1,
            "ssh_connection" => 2,
            "ssh_key_file" => 3,
            "credentials_file" => 4,
            "admin_username" => 5,
            "security_hardening" => 6,
            _ => 99
        };
    }

    /// <summary>
    /// Splits on underscores and capitalizes the first letter of each word, so "ssh_key_file"
    /// becomes "Ssh Key File" and "public_ip" becomes "Public Ip".
    /// </summary>
    private static string FormatOutputKey(string key)
    {
        return string.Join(" ", key.Split('_')
            .Select(word => char.ToUpper(word[0]) + word.Substring(1)));
    }

    /// <summary>
    /// Shows up to two panels and then the workspace path. A security panel appears when hardening
    /// was reported, a warning panel appears when it was skipped on request, and neither appears
    /// otherwise. The SSH panel depends only on the presence of an ssh_key_file output.
    /// </summary>
    private static void DisplayVmAccessInstructions(Dictionary<string, string> outputs, CloudProvider provider, string resourceName, IWorkspaceManager workspaceManager, ProvisionRequest request)
    {
        // The workspace path is looked up by resource name and is always printed last, even when
        // no panel was shown.
        var workspacePath = workspaceManager.GetWorkspacePath(resourceName);
        // Hardening counts as applied only when the output exists, is non-empty, and is not
        // exactly the text "No security hardening applied".
        var hasSecurityHardening = outputs.TryGetValue("security_hardening", out var hardeningDesc) && 
                                   !string.IsNullOrEmpty(hardeningDesc) && 
                                   hardeningDesc != "No security hardening applied";
        
        // Display security status
        if (hasSecurityHardening)
        {
            var securityPanel = new Panel(
                $"[green]Security hardening applied:[/]\n" +
                $"[white]{Markup.Escape(hardeningDesc!)}[/]\n\n" +
                $"[grey]Wait 2-3 minutes after boot for security configuration to complete.[/]\n" +
                $"[grey]Check /var/log/spinup-security.log on the VM for status.[/]")
            {
                Header = new PanelHeader(" Security Status ")
                {
                    Justification = Justify.Left
                },
                Border = BoxBorder.Rounded,
                BorderStyle = new Style(Color.Green)
            };
            AnsiConsole.Write(securityPanel);
            AnsiConsole.WriteLine();
        }
        else if (request.SkipSecurityHardening)
        {
            var warningPanel = new Panel(
                "[yellow]Security hardening was skipped.[/]\n" +
                "[grey]The VM has been provisioned without additional security protections.[/]\n" +
                "[grey]Consider running security hardening manually for production use.[/]")
            {
                Header = new PanelHeader(" Security Warning ")
                {
                    Justification = Justify.Left
                },
                Border = BoxBorder.Rounded,
                BorderStyle = new Style(Color.Yellow)
            };
            AnsiConsole.Write(warningPanel);
            AnsiConsole.WriteLine();
        }
        
        // Display SSH access information
        if (outputs.TryGetValue("ssh_key_file", out var sshKeyFile))
        {
            // When ssh_connection is absent the connect line is empty, but the key path is still
            // shown.
            var sshCommand = outputs.GetValueOrDefault("ssh_connection", "");
            
            var sshPanel = new Panel(
                $"[yellow]SSH private key saved to:[/]\n" +
                $"[cyan]{Markup.Escape(sshKeyFile)}[/]\n\n" +
                $"[yellow]To connect:[/]\n" +
                $"[cyan]{Markup.Escape(sshCommand)}[/]\n\n" +
                $"[grey]Note: The key file has been set to permission 0400[/]")
            {
                Header = new PanelHeader(" SSH Access ")
                {
                    Justification = Justify.Left
                },
                Border = BoxBorder.Rounded,
                BorderStyle = new Style(Color.Yellow)
            };
            AnsiConsole.Write(sshPanel);
        }
        
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine($"[grey]Workspace: {Markup.Escape(workspacePath)}[/]");
    }

    /// <summary>
    /// Only the four listed providers print help; any other value prints nothing beyond the error
    /// line already shown.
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
                AnsiConsole.MarkupLine("  - Set project: export GOOGLE_CLOUD_PROJECT=your-project-id");
                break;
            case CloudProvider.DigitalOcean:
                AnsiConsole.MarkupLine("[yellow]Digital Ocean credentials not found. Please configure credentials using:[/]");
                AnsiConsole.MarkupLine("  - Environment variable: DIGITALOCEAN_TOKEN");
                break;
        }
    }
}
