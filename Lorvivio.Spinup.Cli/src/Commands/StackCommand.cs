/*
 * Builds the stack command tree with four subcommands: create, list, destroy and templates. Each
 * handler builds its own StackService through CreateStackService. Create gets a definition from a
 * file or from a size template (StackService built-ins first, then the local GenerateTemplate
 * tables), prints a summary, asks for confirmation unless auto-approve is set, detects the
 * caller's public IP, and then runs creation inside a live progress display. The progress bars are
 * driven only by the service's events: handlers registered before the display record which
 * resource is current, and handlers registered inside it move that resource's bar. List and
 * destroy read stack state back from the service, while templates prints a fixed table.
 */
using System.CommandLine;
using Lorvivio.Spinup.Core.Models;
using Lorvivio.Spinup.Core.Services;
using Spectre.Console;

namespace Lorvivio.Spinup.Cli.Commands;

/// <summary>
/// Static factory for the stack command; it keeps no fields, and every handler wires up its own
/// service instances when it runs.
/// </summary>
public class StackCommand
{
    /// <summary>
    /// Returns the parent command with the four subcommands attached; System.CommandLine dispatches
    /// to whichever one the user names.
    /// </summary>
    public static Command Create()
    {
        var command = new Command("stack", "Manage stacks of resources");

        command.AddCommand(CreateCreateCommand());
        command.AddCommand(CreateListCommand());
        command.AddCommand(CreateDestroyCommand());
        command.AddCommand(CreateTemplatesCommand());

        return command;
    }

    private static Command CreateCreateCommand()
    {
        // All create options are optional to the parser; the handler itself enforces that --file
        // or --template is given and that template mode also has cloud, region and name.
        var fileOption = new Option<string?>(
            new[] { "--file", "-f" },
            "Path to stack definition JSON file");

        var templateOption = new Option<string?>(
            new[] { "--template", "-t" },
            "Built-in template: small, medium, large, xl");

        var cloudOption = new Option<string?>(
            new[] { "--cloud", "-c" },
            "Cloud provider (required with --template): aws, azure, gcp, digitalocean");

        var regionOption = new Option<string?>(
            new[] { "--region", "-r" },
            "Cloud region (required with --template)");

        var nameOption = new Option<string?>(
            new[] { "--name", "-n" },
            "Stack name (required with --template)");

        // An absent flag binds to false, which makes the handler show the confirmation prompt.
        var autoApproveOption = new Option<bool>(
            new[] { "--auto-approve", "-y" },
            "Automatically approve all changes without confirmation");

        var command = new Command("create", "Create a new stack from a definition file or template")
        {
            fileOption,
            templateOption,
            cloudOption,
            regionOption,
            nameOption,
            autoApproveOption
        };

        // SetHandler binds values by position, so the lambda parameters must stay in the same
        // order as the options listed after it.
        command.SetHandler(async (file, template, cloud, region, name, autoApprove) =>
        {
            try
            {
                StackDefinition? definition = null;

                // Load from file
                if (!string.IsNullOrEmpty(file))
                {
                    // When both --file and --template are given, this branch wins and every
                    // template option is ignored; the service built here is used only for loading.
                    var stackService = CreateStackService();
                    definition = await stackService.LoadStackDefinitionAsync(file);
                    AnsiConsole.MarkupLine($"[bold]Loaded stack definition from:[/] {file}");
                }
                // Or generate from template
                else if (!string.IsNullOrEmpty(template))
                {
                    // These checks run in order and each returns, so when several options are
                    // missing only the first is reported per run.
                    if (string.IsNullOrEmpty(cloud))
                    {
                        AnsiConsole.MarkupLine("[red]Error: --cloud is required when using --template[/]");
                        return;
                    }
                    if (string.IsNullOrEmpty(region))
                    {
                        AnsiConsole.MarkupLine("[red]Error: --region is required when using --template[/]");
                        return;
                    }
                    if (string.IsNullOrEmpty(name))
                    {
                        AnsiConsole.MarkupLine("[red]Error: --name is required when using --template[/]");
                        return;
                    }

                    definition = GetTemplateDefinition(template, cloud, region, name);
                    // Null comes back both for an unknown size and for an unknown cloud, which is
                    // why the message names both.
                    if (definition == null)
                    {
                        AnsiConsole.MarkupLine($"[red]Error: Template '{template}' not found for cloud '{cloud}'[/]");
                        AnsiConsole.MarkupLine("[dim]Available templates: small, medium, large, xl[/]");
                        return;
                    }

                    AnsiConsole.MarkupLine($"[bold]Using template:[/] {template} for {cloud}");
                }
                else
                {
                    // Reached when neither option is set; nothing is summarised or created.
                    AnsiConsole.MarkupLine("[red]Error: Either --file or --template is required[/]");
                    AnsiConsole.WriteLine();
                    AnsiConsole.MarkupLine("[bold]Usage examples:[/]");
                    AnsiConsole.MarkupLine("  spinup stack create --file mystack.json -y");
                    AnsiConsole.MarkupLine("  spinup stack create --template large --cloud aws --region us-east-1 --name myapp -y");
                    return;
                }

                AnsiConsole.WriteLine();

                // Display stack summary
                DisplayStackSummary(definition);

                AnsiConsole.WriteLine();

                if (!autoApprove)
                {
                    // The default answer is true, so pressing Enter accepts creation.
                    var confirm = AnsiConsole.Confirm("Do you want to create this stack?", true);
                    if (!confirm)
                    {
                        AnsiConsole.MarkupLine("[yellow]Stack creation cancelled.[/]");
                        return;
                    }
                }

                // A second service instance is built for creation, so the event handlers below
                // attach only to this one and not to the one that loaded the file.
                var service = CreateStackService();

                // Detect IP for SSH whitelisting
                AnsiConsole.MarkupLine("[dim]Detecting your public IP for SSH whitelisting...[/]");
                var userIp = await service.DetectUserIpAsync();
                // An empty or null IP does not stop creation; userIp is still passed to
                // CreateStackAsync as it is.
                if (!string.IsNullOrEmpty(userIp))
                {
                    AnsiConsole.MarkupLine($"[green]Detected IP:[/] {userIp}");
                    AnsiConsole.MarkupLine("[dim]Your IP will be whitelisted for SSH access on all VMs.[/]");
                }
                else
                {
                    AnsiConsole.MarkupLine("[yellow]Warning: Could not detect public IP for whitelisting[/]");
                }

                AnsiConsole.WriteLine();

                // Calculate total resources to create (sum of all counts)
                var totalResources = definition!.Resources.Sum(r => r.Count);
                // Example: a definition with web Count 3 and db Count 1 gives 4 here. That value
                // is the overall bar's maximum and the N in every [i/N] label.
                var currentResource = 0;
                // These locals are captured by the event lambdas; OnProgress and OnError carry
                // only a message, so they rely on the name and index recorded by the most recent
                // OnResourceStepStart.
                var currentResourceName = "";
                var currentStep = "";

                // Track resource statuses: "In Progress", "Complete", "Failed"
                var resourceStatuses = new Dictionary<string, string>();

                // Registered before the handlers inside the progress callback, and multicast
                // delegates run in subscription order, so the current resource fields are already
                // updated when a bar handler for the same event runs.
                service.OnResourceStepStart += (index, total, resourceName, step) =>
                {
                    currentResource = index;
                    currentResourceName = resourceName;
                    currentStep = step;
                    resourceStatuses[resourceName] = "In Progress";
                };

                service.OnResourceStepComplete += (index, total, resourceName, step) =>
                {
                    resourceStatuses[resourceName] = "Complete";
                };

                // Marks whichever resource started last as failed; if an error fires before any
                // step has started, the name is still empty and nothing is recorded.
                service.OnError += (msg) =>
                {
                    // Mark current resource as failed
                    if (!string.IsNullOrEmpty(currentResourceName))
                    {
                        resourceStatuses[currentResourceName] = "Failed";
                    }
                };

                // AutoClear and HideCompleted are off, so every bar stays on screen after
                // StartAsync returns and the final done or failed labels remain visible.
                await AnsiConsole.Progress()
                    .AutoRefresh(true)
                    .AutoClear(false)
                    .HideCompleted(false)
                    .Columns(new TaskDescriptionColumn(), new ProgressBarColumn(), new PercentageColumn(), new SpinnerColumn())
                    .StartAsync(async ctx =>
                    {
                        // Main overall progress task
                        var overallTask = ctx.AddTask($"[bold]Stack Deployment[/]", autoStart: true, maxValue: totalResources);

                        // Create a task for each resource (expanded counts)
                        var resourceTasks = new Dictionary<string, ProgressTask>();
                        // Bars are created up front, one per expanded instance, so every instance
                        // shows as pending before the service starts work.
                        var resourceIndex = 0;
                        foreach (var resource in definition!.Resources)
                        {
                            for (int i = 1; i <= resource.Count; i++)
                            {
                                resourceIndex++;
                                // Every lookup below uses this exact string, so it must match the
                                // resourceName the service reports; a miss leaves that bar
                                // untouched. Example: stack myapp with web Count 3 gives
                                // myapp-web-1, myapp-web-2 and myapp-web-3, while Count 1 gives
                                // myapp-web with no suffix.
                                var resourceName = resource.Count > 1
                                    ? $"{definition.Name}-{resource.Name}-{i}"
                                    : $"{definition.Name}-{resource.Name}";

                                // Doubled brackets are Spectre escapes for literal brackets, so a
                                // label reads like [2/4] myapp-web-2 (pending).
                                var resourceTask = ctx.AddTask(
                                    $"  [[{resourceIndex}/{totalResources}]] {resourceName} [dim](pending)[/]",
                                    autoStart: true,
                                    maxValue: 100);
                                resourceTask.Value = 0;
                                resourceTasks[resourceName] = resourceTask;
                            }
                        }

                        // Set up event handlers
                        service.OnResourceStepStart += (index, total, resourceName, step) =>
                        {
                            // Takes the index and total from the event arguments, whereas the
                            // OnProgress and OnError bars use the captured counters instead.
                            if (resourceTasks.TryGetValue(resourceName, out var task))
                            {
                                task.Description = $"  [[{index}/{total}]] {resourceName} [yellow]({step})[/]";
                                // The bar stages are 10 on start, then 25, 50 and 75 from progress
                                // messages, then 100 on completion.
                                task.Value = 10; // Initial progress for starting step
                            }
                        };

                        service.OnProgress += (msg) =>
                        {
                            // The stage is inferred from substrings of the message text. The
                            // checks run in this order, so a message containing both Initializing
                            // and Planning counts as init, and a message matching none leaves all
                            // bars unchanged.
                            if (msg.Contains("Initializing"))
                            {
                                if (resourceTasks.TryGetValue(currentResourceName, out var task))
                                {
                                    task.Value = 25;
                                    task.Description = $"  [[{currentResource}/{totalResources}]] {currentResourceName} [cyan](init)[/]";
                                }
                            }
                            else if (msg.Contains("Planning"))
                            {
                                if (resourceTasks.TryGetValue(currentResourceName, out var task))
                                {
                                    task.Value = 50;
                                    task.Description = $"  [[{currentResource}/{totalResources}]] {currentResourceName} [cyan](plan)[/]";
                                }
                            }
                            else if (msg.Contains("Applying"))
                            {
                                if (resourceTasks.TryGetValue(currentResourceName, out var task))
                                {
                                    task.Value = 75;
                                    task.Description = $"  [[{currentResource}/{totalResources}]] {currentResourceName} [cyan](apply)[/]";
                                }
                            }
                        };

                        service.OnResourceStepComplete += (index, total, resourceName, step) =>
                        {
                            if (resourceTasks.TryGetValue(resourceName, out var task))
                            {
                                task.Value = 100;
                                task.Description = $"  [[{index}/{total}]] {resourceName} [green](done)[/]";
                            }
                            // The overall bar moves once per completed instance, so it reaches
                            // totalResources only when every instance completes; a failed instance
                            // leaves it short.
                            overallTask.Increment(1);
                        };

                        service.OnError += (msg) =>
                        {
                            // Only the label changes to failed; the bar keeps whatever value the
                            // last stage set.
                            if (!string.IsNullOrEmpty(currentResourceName) && resourceTasks.TryGetValue(currentResourceName, out var task))
                            {
                                task.Description = $"  [[{currentResource}/{totalResources}]] {currentResourceName} [red](failed)[/]";
                            }
                        };

                        // The progress callback finishes when this call does; an exception thrown
                        // here propagates out of StartAsync into the catch below.
                        await service.CreateStackAsync(definition, autoApprove, userIp, true);
                    });

                AnsiConsole.WriteLine();
                // Reached only when CreateStackAsync returns without throwing.
                AnsiConsole.MarkupLine("[bold green]Stack deployment complete![/]");
                AnsiConsole.MarkupLine("[dim]View stack with:[/] spinup stack list");
                AnsiConsole.MarkupLine($"[dim]Destroy stack with:[/] spinup stack destroy --name {definition.Name} -y");
            }
            catch (Exception ex)
            {
                // The message is escaped because MarkupLine parses square brackets as style tags,
                // and an unescaped bracket in the text would itself make the markup call throw.
                AnsiConsole.MarkupLine($"[red]Error: {Markup.Escape(ex.Message)}[/]");
            }
        }, fileOption, templateOption, cloudOption, regionOption, nameOption, autoApproveOption);

        return command;
    }

    private static Command CreateListCommand()
    {
        var command = new Command("list", "List all stacks");

        command.SetHandler(async () =>
        {
            try
            {
                // Uses a fresh service, so the printing handlers from CreateStackService are
                // attached here as well.
                var stacks = await CreateStackService().ListStacksAsync();

                // With no stacks, a usage hint is printed and no table is drawn.
                if (stacks.Count == 0)
                {
                    AnsiConsole.MarkupLine("[dim]No stacks found.[/]");
                    AnsiConsole.MarkupLine("[dim]Create a stack with: spinup stack create --template large --cloud aws --region us-east-1 --name myapp -y[/]");
                    return;
                }

                var table = new Table();
                table.AddColumn("Name");
                table.AddColumn("Cloud");
                table.AddColumn("Region");
                table.AddColumn("Resources");
                table.AddColumn("Status");
                table.AddColumn("Created");

                foreach (var stack in stacks)
                {
                    // Statuses not listed fall through to dim; the colour name is spliced into
                    // markup, so any new arm must use a valid Spectre colour.
                    var statusColor = stack.Status switch
                    {
                        StackStatus.Active => "green",
                        StackStatus.Creating => "yellow",
                        StackStatus.Failed => "yellow",
                        StackStatus.Destroying => "red",
                        _ => "dim"
                    };

                    // The Resources column counts the names the stack records, and the creation
                    // time is formatted to the minute, for example 2026-01-05 14:05.
                    table.AddRow(
                        $"[cyan]{stack.Name}[/]",
                        stack.CloudProvider.ToString(),
                        stack.Region,
                        stack.ResourceNames.Count.ToString(),
                        $"[{statusColor}]{stack.Status}[/]",
                        stack.CreatedAt.ToString("yyyy-MM-dd HH:mm")
                    );
                }

                AnsiConsole.Write(table);
                AnsiConsole.MarkupLine($"[dim]Total: {stacks.Count} stack(s)[/]");
            }
            catch (Exception ex)
            {
                AnsiConsole.MarkupLine($"[red]Error: {Markup.Escape(ex.Message)}[/]");
            }
        });

        return command;
    }

    private static Command CreateDestroyCommand()
    {
        var nameOption = new Option<string>(
            new[] { "--name", "-n" },
            "Stack name to destroy")
        {
            // The parser rejects the command before the handler runs when --name is missing, so
            // name is never null inside the handler.
            IsRequired = true
        };

        var autoApproveOption = new Option<bool>(
            new[] { "--auto-approve", "-y" },
            "Automatically approve destruction without confirmation");

        var command = new Command("destroy", "Destroy a stack and all its resources")
        {
            nameOption,
            autoApproveOption
        };

        command.SetHandler(async (name, autoApprove) =>
        {
            try
            {
                var stackService = CreateStackService();
                // Null means no stack has that name; nothing is destroyed and the command returns
                // after the error line.
                var stack = await stackService.GetStackInfoAsync(name);

                if (stack == null)
                {
                    AnsiConsole.MarkupLine($"[red]Error: Stack '{Markup.Escape(name)}' not found[/]");
                    return;
                }

                AnsiConsole.MarkupLine($"[bold red]This will destroy the following resources:[/]");
                foreach (var resource in stack.ResourceNames)
                {
                    AnsiConsole.MarkupLine($"  - {resource}");
                }
                AnsiConsole.WriteLine();

                if (!autoApprove)
                {
                    // Markup inside the prompt colours it red; the default answer is true, so
                    // Enter confirms destruction.
                    var confirm = AnsiConsole.Confirm($"[red]Are you sure you want to destroy stack '{name}'?[/]", true);
                    if (!confirm)
                    {
                        AnsiConsole.MarkupLine("[yellow]Stack destruction cancelled.[/]");
                        return;
                    }
                }

                // autoApprove is forwarded unchanged, so after an interactive yes the service
                // still receives false.
                await stackService.DestroyStackAsync(name, autoApprove);
            }
            catch (Exception ex)
            {
                AnsiConsole.MarkupLine($"[red]Error: {Markup.Escape(ex.Message)}[/]");
            }
        }, nameOption, autoApproveOption);

        return command;
    }

    private static Command CreateTemplatesCommand()
    {
        var command = new Command("templates", "List available built-in templates");

        // A synchronous handler; the rows are literal text and are not derived from
        // GenerateTemplate, so any change to the template lists has to be mirrored here by hand.
        command.SetHandler(() =>
        {
            AnsiConsole.MarkupLine("[bold]Available Stack Templates[/]");
            AnsiConsole.WriteLine();

            var table = new Table();
            table.AddColumn("Size");
            table.AddColumn("VMs");
            table.AddColumn("Network");
            table.AddColumn("Load Balancer");
            table.AddColumn("Description");

            table.AddRow("small", "2", "No", "No", "1 web + 1 database");
            table.AddRow("medium", "3", "Yes", "No", "2 web + 1 database");
            table.AddRow("large", "4", "Yes", "Yes", "3 web + 1 data (db+cache)");
            table.AddRow("xl", "7", "Yes", "Yes", "4 web + 2 database + 1 cache");

            AnsiConsole.Write(table);
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[bold]Supported clouds:[/] aws, azure, gcp, digitalocean");
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[bold]Usage:[/]");
            AnsiConsole.MarkupLine("  spinup stack create --template large --cloud aws --region us-east-1 --name myapp -y");
        });

        return command;
    }

    /// <summary>
    /// Prints two tables, stack properties and then one row per resource entry (not per expanded
    /// instance), followed by a VM total line.
    /// </summary>
    private static void DisplayStackSummary(StackDefinition definition)
    {
        AnsiConsole.MarkupLine($"[bold]Stack Summary[/]");

        var infoTable = new Table();
        infoTable.Border = TableBorder.Rounded;
        infoTable.AddColumn("Property");
        infoTable.AddColumn("Value");
        infoTable.AddRow("Name", $"[cyan]{definition.Name}[/]");
        // The cloud name is upper-cased for display only; the definition itself is not changed.
        infoTable.AddRow("Cloud", definition.Cloud.ToUpperInvariant());
        infoTable.AddRow("Region", definition.Region);
        infoTable.AddRow("Security Level", definition.SecurityLevel);
        // The SSH port row appears only when the port differs from 22.
        if (definition.SshPort != 22)
        {
            infoTable.AddRow("SSH Port", definition.SshPort.ToString());
        }

        AnsiConsole.Write(infoTable);
        AnsiConsole.WriteLine();

        AnsiConsole.MarkupLine($"[bold]Resources to create:[/]");

        var resourceTable = new Table();
        resourceTable.Border = TableBorder.Rounded;
        resourceTable.AddColumn("Type");
        resourceTable.AddColumn("Name");
        resourceTable.AddColumn("Count");
        resourceTable.AddColumn("Size/Config");

        foreach (var resource in definition.Resources)
        {
            // Escaped brackets render literally, so web with Count 3 in stack myapp shows as
            // myapp-web-[1..3].
            var nameDisplay = resource.Count > 1
                ? $"{definition.Name}-{resource.Name}-[[1..{resource.Count}]]"
                : $"{definition.Name}-{resource.Name}";

            // Type is matched case-insensitively. The fallbacks shown for a missing InstanceType,
            // Cidr or Port are display text only and are not written back to the resource.
            var configDisplay = resource.Type.ToLowerInvariant() switch
            {
                "vm" => resource.InstanceType ?? "(default)",
                "network" => resource.Cidr ?? "10.0.0.0/16",
                "loadbalancer" => $"port {resource.Port ?? 80}",
                _ => "-"
            };

            resourceTable.AddRow(
                resource.Type.ToUpperInvariant(),
                nameDisplay,
                resource.Count.ToString(),
                configDisplay
            );
        }

        AnsiConsole.Write(resourceTable);

        // Calculate total VMs
        var totalVMs = definition.Resources.Where(r => r.Type.Equals("vm", StringComparison.OrdinalIgnoreCase)).Sum(r => r.Count);
        // Counts only vm entries, matched case-insensitively and summed by Count; the large
        // template gives 3 + 1 = 4.
        AnsiConsole.MarkupLine($"[dim]Total VMs: {totalVMs} | All VMs will have security hardening ({definition.SecurityLevel} level)[/]");
    }

    /// <summary>
    /// Builds the whole provisioning chain anew on each call, so instances share nothing. The
    /// handlers attached here print every progress, error and warning message as its own console
    /// line, and callers can subscribe further handlers that run after these.
    /// </summary>
    private static StackService CreateStackService()
    {
        var workspaceManager = new WorkspaceManager();
        var terraformRunner = new TerraformRunner(new ProcessRunner());
        var ipService = new IpDetectionService();
        var hardeningService = new SecurityHardeningService();
        var provisionService = new ProvisionService(terraformRunner, workspaceManager, hardeningService, ipService);
        var stackService = new StackService(provisionService, workspaceManager, ipService);

        stackService.OnProgress += msg => AnsiConsole.MarkupLine($"[green]>[/] {msg}");
        stackService.OnError += msg => AnsiConsole.MarkupLine($"[red]Error:[/] {Markup.Escape(msg)}");
        stackService.OnWarning += msg => AnsiConsole.MarkupLine($"[yellow]Warning:[/] {Markup.Escape(msg)}");

        return stackService;
    }

    /// <summary>
    /// Get a template definition for the specified size and cloud.
    /// </summary>
    private static StackDefinition? GetTemplateDefinition(string size, string cloud, string region, string name)
    {
        // First try the StackService built-in templates
        var definition = StackService.GetBuiltInTemplate(size, cloud, region, name);
        // StackService built-ins take precedence. The local tables are consulted only when it
        // returns null, with size and cloud lower-cased so input such as Large or AWS still
        // matches.
        if (definition != null)
        {
            return definition;
        }

        // Generate template based on cloud and size
        return GenerateTemplate(size.ToLowerInvariant(), cloud.ToLowerInvariant(), region, name);
    }

    /// <summary>
    /// Generate a template definition for the specified cloud.
    /// </summary>
    private static StackDefinition? GenerateTemplate(string size, string cloud, string region, string name)
    {
        // Get cloud-specific instance types
        var instanceTypes = GetInstanceTypesForCloud(cloud);
        // An unknown cloud returns null before the size is looked at; the caller reports this case
        // with the same not-found message as an unknown size.
        if (instanceTypes == null)
        {
            return null;
        }

        // Each size maps to a fixed list ordered network, load balancer, then VMs, and the network
        // and lb entries leave Count at the model's default. VM types come from the per-cloud
        // tiers; for example, aws with large gives three t3.small web VMs and one t3.large data
        // VM.
        List<StackResource>? resources = size switch
        {
            "small" => new List<StackResource>
            {
                new StackResource { Type = "vm", Name = "web", Count = 1, InstanceType = instanceTypes.Small, Role = "web" },
                new StackResource { Type = "vm", Name = "db", Count = 1, InstanceType = instanceTypes.Medium, Role = "database" }
            },
            "medium" => new List<StackResource>
            {
                new StackResource { Type = "network", Name = "network", Cidr = "10.0.0.0/16" },
                new StackResource { Type = "vm", Name = "web", Count = 2, InstanceType = instanceTypes.Small, Role = "web" },
                new StackResource { Type = "vm", Name = "db", Count = 1, InstanceType = instanceTypes.Medium, Role = "database" }
            },
            "large" => new List<StackResource>
            {
                new StackResource { Type = "network", Name = "network", Cidr = "10.0.0.0/16" },
                new StackResource { Type = "loadbalancer", Name = "lb", Port = 80 },
                new StackResource { Type = "vm", Name = "web", Count = 3, InstanceType = instanceTypes.Small, Role = "web" },
                new StackResource { Type = "vm", Name = "data", Count = 1, InstanceType = instanceTypes.Large, Role = "database+cache" }
            },
            "xl" => new List<StackResource>
            {
                new StackResource { Type = "network", Name = "network", Cidr = "10.0.0.0/16" },
                new StackResource { Type = "loadbalancer", Name = "lb", Port = 80 },
                new StackResource { Type = "vm", Name = "web", Count = 4, InstanceType = instanceTypes.Medium, Role = "web" },
                new StackResource { Type = "vm", Name = "db-primary", Count = 1, InstanceType = instanceTypes.XLarge, Role = "database-primary" },
                new StackResource { Type = "vm", Name = "db-replica", Count = 1, InstanceType = instanceTypes.XLarge, Role = "database-replica" },
                new StackResource { Type = "vm", Name = "cache", Count = 1, InstanceType = instanceTypes.Large, Role = "cache" }
            },
            _ => null
        };

        if (resources == null)
        {
            return null;
        }

        // SecurityLevel is fixed to default for generated templates, and SshPort is not set here,
        // so it keeps whatever the model defaults to.
        return new StackDefinition
        {
            Name = name,
            Cloud = cloud,
            Region = region,
            SecurityLevel = "default",
            Resources = resources
        };
    }

    /// <summary>
    /// The cloud is lower-cased here as well, so callers need not normalise it; unknown names give
    /// null.
    /// </summary>
    private static CloudInstanceTypes? GetInstanceTypesForCloud(string cloud)
    {
        return cloud.ToLowerInvariant() switch
        {
            "aws" => new CloudInstanceTypes
            {
                Small = "t3.small",
                Medium = "t3.medium",
                Large = "t3.large",
                XLarge = "m5.large"
            },
            "azure" => new CloudInstanceTypes
            {
                Small = "Standard_B1s",
                Medium = "Standard_B2s",
                Large = "Standard_D2s_v3",
                XLarge = "Standard_D4s_v3"
            },
            "gcp" => new CloudInstanceTypes
            {
                Small = "e2-small",
                Medium = "e2-medium",
                Large = "n1-standard-2",
                XLarge = "n1-standard-4"
            },
            "digitalocean" => new CloudInstanceTypes
            {
                Small = "s-1vcpu-1gb",
                Medium = "s-1vcpu-2gb",
                Large = "s-2vcpu-4gb",
                XLarge = "s-2vcpu-4gb"
            },
            _ => null
        };
    }

    /// <summary>
    /// The required modifier forces all four tiers to be set in every initializer, so
    /// GenerateTemplate never reads an unset tier.
    /// </summary>
    private class CloudInstanceTypes
    {
        public required string Small { get; set; }
        public required string Medium { get; set; }
        public required string Large { get; set; }
        public required string XLarge { get; set; }
    }
}
