/*
 * One test for each job a user runs, through Program's own wiring with the stand-ins in stubs/.
 * Each asserts on the exit code and on what the job leaves in ~/.spinup.
 */
using System.Text.RegularExpressions;
using Spectre.Console.Testing;
using Xunit;

namespace Lorvivio.Spinup.Tests;

public class JobTests
{
    /// <summary>
    /// Matches a lower-case word in braces, such as {resource_name}, unless a $ or % comes right
    /// before it, so Terraform's ${...} and %{...} expressions are not counted; any match means a
    /// template placeholder was left unfilled.
    /// </summary>
    private static readonly Regex Placeholder = new(@"(?<![$%])\{[a-z_]+\}");

    [Fact]
    public async Task Validate_FindsTerraformAndAllCredentials()
    {
        using var host = new SpinupHost();

        Assert.Equal(0, await host.RunAsync("validate"));
        Assert.Contains("Terraform: Terraform v", host.Output);
        // Four matches are expected, as many as the clouds CloudProviderFactory maps.
        Assert.Equal(4, Regex.Matches(host.Output, "Credentials found").Count);
    }

    /// <summary>
    /// Three clouds, each with a different resource type, so one run per row covers a cloud and a
    /// template together.
    /// </summary>
    [Theory]
    [InlineData("aws", "us-east-1", "vm")]
    [InlineData("azure", "eastus", "network")]
    [InlineData("gcp", "us-central1", "loadbalancer")]
    public async Task Provision_CreatesWorkspaceAndStoresOutputs(string cloud, string region, string resource)
    {
        using var host = new SpinupHost();

        Assert.Equal(0, await host.RunAsync("provision", "--cloud", cloud, "--region", region, "--resource", resource, "--name", "res1", "-y"));

        Assert.DoesNotMatch(Placeholder, host.MainTf("res1"));
        // Assert.Single fails unless the index holds exactly one entry, and hands that entry back.
        var entry = Assert.Single(host.Index());
        Assert.Equal("res1", entry.Name);
        Assert.NotNull(entry.ResourceId);
        Assert.Contains("Resource Information", host.Output);
        // Only VMs carry the SSH outputs: the key file must be readable by its owner and nothing
        // more, no write bit included, and the connection string must use that file and port 22.
        if (resource == "vm")
        {
            var key = entry.Outputs!["ssh_key_file"];
            Assert.Equal(UnixFileMode.UserRead, File.GetUnixFileMode(key));
            Assert.Contains($"-i {key} -p 22 ubuntu@203.0.113.", entry.Outputs["ssh_connection"]);
        }
    }

    [Fact]
    public async Task Provision_VmWithSecurityLevelAndSshPort()
    {
        using var host = new SpinupHost();

        // With the maximum level and port 2222 the test expects the firewall rule, the sshd Port
        // line and the snapd purge in main.tf, and the port tag in the stored summary.
        Assert.Equal(0, await host.RunAsync("provision", "-c", "digitalocean", "-r", "nyc3", "--resource", "vm", "-n", "hard1",
            "--security-level", "maximum", "--ssh-port", "2222", "-y"));

        var tf = host.MainTf("hard1");
        Assert.Contains("port_range       = \"2222\"", tf);
        Assert.Contains("Port 2222", tf);
        Assert.Contains("apt-get purge -y --auto-remove snapd", tf);
        Assert.Contains("ssh-port-2222", host.Index()[0].Outputs!["security_hardening"]);
        Assert.Contains("Security Status", host.Output);
    }

    [Fact]
    public async Task Provision_SkipSecurity_LeavesVmUnhardened()
    {
        using var host = new SpinupHost();

        // --skip-security sets SkipSecurityHardening, which makes ProvisionService skip IP
        // detection and the option checks for the VM.
        Assert.Equal(0, await host.RunAsync("provision", "-c", "azure", "-r", "eastus", "--resource", "vm", "-n", "plain1", "--skip-security", "-y"));

        Assert.Contains("# Security hardening disabled", host.MainTf("plain1"));
        Assert.Equal("No security hardening applied", host.Index()[0].Outputs!["security_hardening"]);
        Assert.Contains("Security Warning", host.Output);
    }

    [Fact]
    public async Task Provision_ShowsErrorsAndOutputsHoldingBrackets()
    {
        using var host = new SpinupHost();
        // HOME is moved into a folder whose name holds brackets, and the workspace path printed by
        // the second run must lie under it, so the workspace root follows HOME at run time.
        Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Path.Combine(host.Home, "home[1]")).FullName);

        // "web[1]" breaks the letters, digits and hyphens rule, so this run ends with exit code 1;
        // the message below must keep its brackets as typed, not read as Spectre.Console markup.
        Assert.Equal(1, await host.RunAsync("provision", "-c", "aws", "-r", "us-east-1", "--resource", "vm", "-n", "web[1]", "-y"));
        Assert.Equal(0, await host.RunAsync("provision", "-c", "aws", "-r", "us-east-1", "--resource", "vm", "-n", "web1", "-y"));

        Assert.Contains("Name 'web[1]' may contain only letters, digits and hyphens", host.Output);
        Assert.Contains("Workspace: " + Path.Combine(host.Home, "home[1]", ".spinup", "workspaces", "web1"), host.Output);
    }

    [Fact]
    public async Task Provision_WithoutCredentials_FailsAndCreatesNothing()
    {
        using var host = new SpinupHost();
        // With the token removed the run must fail with exit code 1 and leave neither a workspace
        // folder nor an index entry.
        Environment.SetEnvironmentVariable("DIGITALOCEAN_TOKEN", null);

        Assert.Equal(1, await host.RunAsync("provision", "-c", "digitalocean", "-r", "nyc3", "--resource", "network", "-n", "net1", "-y"));

        Assert.False(Directory.Exists(host.Workspace("net1")));
        Assert.Empty(host.Index());
    }

    [Fact]
    public async Task Provision_WithoutOptions_RunsTheWizard()
    {
        using var host = new SpinupHost();
        // Keys are read in the order they are pushed, so this sequence must follow the wizard's
        // questions one for one; Interactive lets the prompts read them.
        host.Console.Interactive();
        host.Console.Input.PushKey(ConsoleKey.Enter);            // AWS
        host.Console.Input.PushKey(ConsoleKey.Enter);            // first region
        // One step down the resource list before the Enter that picks Network.
        host.Console.Input.PushKey(ConsoleKey.DownArrow);
        host.Console.Input.PushKey(ConsoleKey.Enter);            // Network
        host.Console.Input.PushTextWithEnter("10.20.0.0/16");
        host.Console.Input.PushTextWithEnter("y");               // default subnets
        host.Console.Input.PushTextWithEnter("wiz-net");
        host.Console.Input.PushTextWithEnter("y");               // proceed

        // No options at all makes the command ask for everything through the wizard.
        Assert.Equal(0, await host.RunAsync("provision"));

        Assert.Contains("cidr_block = \"10.20.0.0/16\"", host.MainTf("wiz-net"));
        // The stored ResourceType is compared through its enum name.
        Assert.Equal("Network", Assert.Single(host.Index()).ResourceType.ToString());
    }

    [Fact]
    public async Task List_ShowsProvisionedResources()
    {
        using var host = new SpinupHost();
        // The setup run's exit code is not checked; only the list output is.
        await host.RunAsync("provision", "-c", "aws", "-r", "us-east-1", "--resource", "network", "-n", "listed-net", "-y");

        Assert.Equal(0, await host.RunAsync("list"));

        Assert.Contains("listed-net", host.Console.Output);
        Assert.Contains("Total: 1 resource(s)", host.Console.Output);
    }

    [Fact]
    public async Task Plan_RunsInTheResourcesWorkspace()
    {
        using var host = new SpinupHost();
        await host.RunAsync("provision", "-c", "gcp", "-r", "us-central1", "--resource", "network", "-n", "planned", "-y");
        var plan = Path.Combine(host.Workspace("planned"), "tfplan");
        // Removing the plan file left by provisioning means that finding it again proves the plan
        // command ran in this resource's workspace.
        File.Delete(plan);

        Assert.Equal(0, await host.RunAsync("plan", "--name", "planned"));
        // An unknown name gives exit code 1 and the not-found text, brackets included, as
        // ProvisionService words it.
        Assert.Equal(1, await host.RunAsync("plan", "--name", "planned[1]"));

        Assert.True(File.Exists(plan));
        Assert.Contains("Resource 'planned[1]' not found", host.Console.Output);
    }

    [Fact]
    public async Task Destroy_RemovesWorkspaceAndIndexEntry()
    {
        using var host = new SpinupHost();
        await host.RunAsync("provision", "-c", "aws", "-r", "us-east-1", "--resource", "vm", "-n", "doomed", "-y");

        host.Console.Interactive();
        // One confirming answer is queued for the console before the two destroy runs.
        host.Console.Input.PushTextWithEnter("y");

        Assert.Equal(1, await host.RunAsync("destroy", "--name", "doomed[1]"));
        // With -y no confirmation is needed, and a successful destroy removes both the workspace
        // folder and the index entry.
        Assert.Equal(0, await host.RunAsync("destroy", "--name", "doomed", "-y"));

        Assert.Contains("Resource 'doomed[1]' not found", host.Console.Output);
        Assert.False(Directory.Exists(host.Workspace("doomed")));
        Assert.Empty(host.Index());
    }

    [Fact]
    public async Task StackCreate_FromFile_WhitelistsDetectedIp()
    {
        // The host gets the echo's URL; IpDetectionService takes its service URL from
        // SPINUP_IP_SERVICE_URL, and the VM rules below expect the loopback address as a /32
        // whitelist.
        var (echo, url) = SpinupHost.StartIpEcho();
        using var _ = echo;
        using var host = new SpinupHost(url);
        var file = Path.Combine(host.Home, "stack.json");
        // The file lists the load balancer first, two VMs and the network last; each name is
        // prefixed with the stack name and a count of 2 becomes the suffixes -1 and -2.
        File.WriteAllText(file, """
            { "name": "shop", "cloud": "aws", "region": "us-east-1",
              "resources": [ { "type": "loadbalancer", "name": "lb", "port": 8080 },
                             { "type": "vm", "name": "web", "count": 2 },
                             { "type": "network", "name": "net" } ] }
            """);

        await host.RunAsync("stack", "create", "--file", file, "-y");
        echo.Kill();

        var stack = host.Stacks()["shop"];
        // The network comes first and the load balancer last, whatever the file's order.
        Assert.Equal(["shop-net", "shop-web-1", "shop-web-2", "shop-lb"], stack.ResourceNames);
        // One network, two VMs and one load balancer give four index entries.
        Assert.Equal(4, host.Index().Count);
        Assert.Contains("cidr_blocks = [\"127.0.0.1/32\"]", host.MainTf("shop-web-1"));
        // The port given in the file reaches the load balancer's listener.
        Assert.Contains("port              = 8080", host.MainTf("shop-lb"));
        // ProvisionService's progress messages still reach the console while Terraform's own lines
        // are kept off it during stack creation.
        Assert.Contains("Applying changes for shop-lb", host.Console.Output);
    }

    [Fact]
    public async Task StackCreate_FromTemplate_UsesTheSizeTable()
    {
        using var host = new SpinupHost();

        await host.RunAsync("stack", "create", "--template", "small", "--cloud", "azure", "--region", "westeurope", "--name", "tiny", "-y");

        Assert.Equal(["tiny-web", "tiny-db"], host.Stacks()["tiny"].ResourceNames);
        // The VM size comes from the small template's table for this cloud.
        Assert.Contains("size                  = \"Standard_B1s\"", host.MainTf("tiny-web"));
        // Without a detected address the SSH rule admits any source.
        Assert.Contains("source_address_prefix      = \"*\"", host.MainTf("tiny-db"));
    }

    [Fact]
    public async Task StackList_ShowsCreatedStacks()
    {
        using var host = new SpinupHost();
        await host.RunAsync("stack", "create", "--template", "small", "--cloud", "gcp", "--region", "us-central1", "--name", "listed", "-y");

        await host.RunAsync("stack", "list");

        // One table row: name, cloud, region, resource count 2 and status Active, with Spectre's
        // column lines between the cells.
        Assert.Matches(@"listed\s*│\s*GCP\s*│\s*us-central1\s*│\s*2\s*│\s*Active", host.Console.Output);
    }

    [Fact]
    public async Task StackDestroy_RemovesItsResourcesAndRecord()
    {
        using var host = new SpinupHost();
        await host.RunAsync("stack", "create", "--template", "small", "--cloud", "digitalocean", "--region", "nyc3", "--name", "gone", "-y");

        await host.RunAsync("stack", "destroy", "--name", "gone", "-y");

        Assert.Empty(host.Stacks());
        Assert.Empty(host.Index());
        // Every resource's workspace folder goes with the stack record and the index entries.
        Assert.False(Directory.Exists(host.Workspace("gone-web")));
    }

    [Fact]
    public async Task StackDestroy_KeepsTheRecordWhileAResourceFails()
    {
        using var host = new SpinupHost();
        await host.RunAsync("stack", "create", "--template", "small", "--cloud", "aws", "--region", "us-east-1", "--name", "stuck", "-y");
        // Two resources are broken in different ways: stuck-db gets an unreadable state file,
        // stuck-web loses its workspace folder.
        File.WriteAllText(Path.Combine(host.Workspace("stuck-db"), "terraform.tfstate"), "{");
        Directory.Delete(host.Workspace("stuck-web"), recursive: true);

        await host.RunAsync("stack", "destroy", "--name", "stuck", "-y");

        // While any resource fails, the stack record stays with both names; the message lists
        // stuck-db first, the reverse of the stack's order.
        Assert.Equal(["stuck-web", "stuck-db"], host.Stacks()["stuck"].ResourceNames);
        Assert.Contains("Stack 'stuck' kept: failed to destroy stuck-db, stuck-web", host.Console.Output);
        Assert.DoesNotContain("destroyed successfully", host.Console.Output);
    }

    [Fact]
    public async Task StackTemplates_ListsTheFourSizes()
    {
        using var host = new SpinupHost();

        Assert.Equal(0, await host.RunAsync("stack", "templates"));

        // (?s) lets the dot cross line breaks, so the four sizes only have to appear in this order
        // anywhere in the output.
        Assert.Matches(@"(?s)small.*medium.*large.*xl", host.Console.Output);
    }
}
