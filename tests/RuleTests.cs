/*
 * The rules the jobs rest on, one group per part: name validation, hardening output, the
 * providers' rendering, stack definitions, the workspace index, the Terraform version check,
 * ProcessRunner's prompt lines, ProvisionService's failure paths and IP detection.
 */
using System.Net;
using System.Text.RegularExpressions;
using Lorvivio.Spinup.Core.Interfaces;
using Lorvivio.Spinup.Core.Models;
using Lorvivio.Spinup.Core.Providers.AWS;
using Lorvivio.Spinup.Core.Providers.GCP;
using Lorvivio.Spinup.Core.Services;
using Xunit;

namespace Lorvivio.Spinup.Tests;

public class RuleTests
{
    /// <summary>
    /// One valid name and one row for each rule; the last name is "a" followed by 63 digits, 64
    /// characters, so it passes the first three checks and fails only the length check.
    /// </summary>
    [Theory]
    [InlineData("web-01", null)]
    [InlineData("", "empty")]
    [InlineData("1web", "start with a letter")]
    [InlineData("web_01", "letters, digits and hyphens")]
    [InlineData("a123456789012345678901234567890123456789012345678901234567890123", "longer than 63")]
    public void InputValidator_AppliesEachNameRule(string name, string? error)
    {
        var (isValid, message) = InputValidator.ValidateResourceName(name);

        // A null expected error marks a valid name; otherwise the message must hold the words of
        // the rule that failed.
        Assert.Equal(error == null, isValid);
        if (error != null) Assert.Contains(error, message);
    }

    [Fact]
    public void SecurityHardening_EachLevelWritesItsOwnCloudInit()
    {
        var service = new SecurityHardeningService();

        // The three levels are rendered for the same cloud so that only the options differ.
        var minimal = service.GenerateCloudInitConfig(SecurityHardeningOptions.Minimal, CloudProvider.AWS);
        var maximum = service.GenerateCloudInitConfig(SecurityHardeningOptions.Maximum, CloudProvider.AWS);
        var none = service.GenerateCloudInitConfig(SecurityHardeningOptions.None, CloudProvider.AWS);

        // Minimal keeps root login off and the firewall on, but leaves password logins and
        // fail2ban out.
        Assert.StartsWith("#cloud-config", minimal);
        Assert.Contains("PermitRootLogin no", minimal);
        Assert.DoesNotContain("PasswordAuthentication no", minimal);
        Assert.DoesNotContain("fail2ban", minimal);
        Assert.Contains("ufw --force enable", minimal);
        foreach (var part in new[] { "fail2ban", "acct", "sysctl -p", "snapd", "PasswordAuthentication no" })
            Assert.Contains(part, maximum);
        // None writes neither firewall commands nor an sshd drop-in.
        Assert.DoesNotContain("ufw", none);
        Assert.DoesNotContain("sshd_config.d", none);
    }

    [Fact]
    public void SecurityHardening_WhitelistedIpRestrictsSshAndTagsSummary()
    {
        var service = new SecurityHardeningService();
        var options = SecurityHardeningOptions.Default;
        // With an address whitelisted the firewall lets only that address reach the SSH port, and
        // the summary names the features in a fixed order, the address inside the firewall tag and
        // the port last.
        options.UserIpAddress = "198.51.100.7";
        options.SshPort = 2222;

        Assert.Contains("ufw allow from 198.51.100.7 to any port 2222", service.GenerateCloudInitConfig(options, CloudProvider.GCP));
        Assert.Equal("auto-updates, no-root-ssh, key-auth-only, ufw-firewall(ip:198.51.100.7), fail2ban, kernel-hardening, ssh-port-2222",
            service.GetSecuritySummary(options));
        Assert.Equal("No security hardening applied", service.GetSecuritySummary(SecurityHardeningOptions.None));
    }

    [Fact]
    public void SecurityHardening_ValidateOptionsFlagsRiskyChoices()
    {
        var service = new SecurityHardeningService();
        var none = SecurityHardeningOptions.None;
        // None with port 0 yields exactly four findings: the root login warning, the invalid port
        // error, the privileged port note for a port under 1024, and the notice that everything is
        // off; Default yields none.
        none.SshPort = 0;

        var findings = service.ValidateOptions(none);

        Assert.Equal(4, findings.Count);
        Assert.Contains(findings, f => f.StartsWith("WARNING: Root SSH login"));
        Assert.Contains(findings, f => f.StartsWith("ERROR: Invalid SSH port 0"));
        Assert.Contains(findings, f => f.Contains("privileged port"));
        Assert.Contains(findings, f => f.Contains("All security hardening options are disabled"));
        Assert.Empty(service.ValidateOptions(SecurityHardeningOptions.Default));
    }

    [Fact]
    public void Providers_FillEveryPlaceholderOfEveryTemplate()
    {
        // The GCP provider needs a project, otherwise it throws, as Gcp_WithoutProject_Throws
        // shows.
        Environment.SetEnvironmentVariable("GOOGLE_CLOUD_PROJECT", "demo-project");
        // Every cloud with every resource type, sixteen pairs, must render without a placeholder
        // left and with the resource name in it.
        foreach (var cloud in Enum.GetValues<CloudProvider>())
        foreach (var type in Enum.GetValues<ResourceType>())
        {
            var config = CloudProviderFactory.GetProvider(cloud).GenerateTerraformConfig(
                new ProvisionRequest { CloudProvider = cloud, Region = "r1", ResourceType = type, ResourceName = "n1" });

            Assert.DoesNotMatch(new Regex(@"(?<![$%])\{[a-z_]+\}"), config);
            Assert.Contains("n1", config);
        }
    }

    [Fact]
    public void Providers_SanitizeNamesAndApplyDefaults()
    {
        Environment.SetEnvironmentVariable("GOOGLE_CLOUD_PROJECT", "demo-project");
        // The name is not validated here because the providers are called directly; space and dot
        // become underscores, and GCP also lowers the case.
        var vm = new ProvisionRequest { CloudProvider = CloudProvider.AWS, Region = "us-east-1", ResourceType = ResourceType.VM, ResourceName = "My App.v2" };
        var lb = new ProvisionRequest { CloudProvider = CloudProvider.GCP, Region = "us-central1", ResourceType = ResourceType.LoadBalancer, ResourceName = "My App.v2" };

        var aws = new AwsProvider().GenerateTerraformConfig(vm);
        var gcp = new GcpProvider().GenerateTerraformConfig(lb);

        // Without sizes or ports in the request the defaults apply: t3.medium, SSH open to any
        // source and port 80.
        Assert.Contains("Name             = \"My_App_v2\"", aws);
        Assert.Contains("instance_type          = \"t3.medium\"", aws);
        Assert.Contains("cidr_blocks = [\"0.0.0.0/0\"]", aws);
        Assert.Contains("name       = \"my_app_v2\"", gcp);
        Assert.Contains("port_range = \"80\"", gcp);
        Assert.Contains("project = \"demo-project\"", gcp);
    }

    [Fact]
    public void Gcp_WithoutProject_Throws()
    {
        using var host = new SpinupHost();
        // The project variable is cleared after the host is created, so rendering a GCP network
        // throws InvalidOperationException.
        Environment.SetEnvironmentVariable("GOOGLE_CLOUD_PROJECT", null);

        Assert.Throws<InvalidOperationException>(() => new GcpProvider().GenerateTerraformConfig(
            new ProvisionRequest { CloudProvider = CloudProvider.GCP, Region = "r", ResourceType = ResourceType.Network, ResourceName = "n" }));
    }

    /// <summary>
    /// Each file breaks one rule: a name starting with a digit, an unknown cloud, a blank region,
    /// no resources and an unknown resource type.
    /// </summary>
    [Theory]
    [InlineData("""{"name":"9x","cloud":"aws","region":"r","resources":[{"type":"vm","name":"a"}]}""", "Invalid stack name")]
    [InlineData("""{"name":"x","cloud":"oracle","region":"r","resources":[{"type":"vm","name":"a"}]}""", "Invalid cloud provider")]
    [InlineData("""{"name":"x","cloud":"aws","region":" ","resources":[{"type":"vm","name":"a"}]}""", "Region is required")]
    [InlineData("""{"name":"x","cloud":"aws","region":"r","resources":[]}""", "At least one resource")]
    [InlineData("""{"name":"x","cloud":"aws","region":"r","resources":[{"type":"database","name":"a"}]}""", "Invalid resource type")]
    public async Task StackDefinition_RejectsInvalidFiles(string json, string error)
    {
        using var host = new SpinupHost();
        var file = Path.Combine(host.Home, "s.json");
        File.WriteAllText(file, json);

        // Every broken rule surfaces as an ArgumentException whose message names it.
        var ex = await Assert.ThrowsAsync<ArgumentException>(() => NewStackService().LoadStackDefinitionAsync(file));
        Assert.Contains(error, ex.Message);
    }

    [Fact]
    public async Task StackDefinition_RaisesCountsAndRejectsMissingFile()
    {
        using var host = new SpinupHost();
        var file = Path.Combine(host.Home, "s.json");
        // "Name", "AWS" and "VM" are accepted, so keys and values are read without regard to case,
        // and a count of 0 is raised to 1.
        File.WriteAllText(file, """{"Name":"x","cloud":"AWS","region":"r","resources":[{"type":"VM","name":"a","count":0}]}""");

        var definition = await NewStackService().LoadStackDefinitionAsync(file);

        Assert.Equal(1, definition.Resources[0].Count);
        await Assert.ThrowsAsync<FileNotFoundException>(() => NewStackService().LoadStackDefinitionAsync(file + ".missing"));
        Assert.Null(StackService.GetBuiltInTemplate("small", "aws", "r", "x"));
        Assert.Equal(16, StackService.GetAvailableTemplates().Count);
    }

    [Fact]
    public async Task StackCreate_FailingResourceCleansUpTheOnesBefore()
    {
        using var host = new SpinupHost();
        // Both resources are GCP and no project is set, so the first one already throws while its
        // config is rendered, before any workspace or Terraform step.
        Environment.SetEnvironmentVariable("GOOGLE_CLOUD_PROJECT", null);
        var definition = new StackDefinition
        {
            Name = "half", Cloud = "gcp", Region = "r",
            Resources = [new StackResource { Type = "network", Name = "net" }, new StackResource { Type = "vm", Name = "vm" }]
        };
        var runner = new FakeTerraformRunner();

        await Assert.ThrowsAsync<InvalidOperationException>(() => NewStackService(runner).CreateStackAsync(definition, true));

        // No Terraform step ran, and neither a workspace nor a stack record is left.
        Assert.Empty(runner.Calls);
        Assert.Empty(await new WorkspaceManager().ListWorkspacesAsync());
        Assert.Empty(await NewStackService().ListStacksAsync());
    }

    [Fact]
    public async Task WorkspaceIndex_TracksCreateOutputsAndDelete()
    {
        using var host = new SpinupHost();
        var manager = new WorkspaceManager();
        // "Box" is later found as "box" and "BOX", so index names compare without regard to case;
        // a second create of the same name throws.
        var request = new ProvisionRequest { CloudProvider = CloudProvider.AWS, Region = "r", ResourceType = ResourceType.VM, ResourceName = "Box" };

        await manager.CreateWorkspaceAsync(request);
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.CreateWorkspaceAsync(request));
        // Of the two outputs, resource_id, not id, becomes the entry's ResourceId.
        await manager.UpdateWorkspaceOutputsAsync("box", new() { ["id"] = "a", ["resource_id"] = "b" });
        Assert.Equal("b", (await manager.GetWorkspaceAsync("BOX"))!.ResourceId);

        await manager.DeleteWorkspaceAsync("Box");
        Assert.Empty(await manager.ListWorkspacesAsync());
        Assert.False(Directory.Exists(manager.GetWorkspacePath("Box")));

        // An index file that is not JSON reads as an empty list instead of throwing.
        File.WriteAllText(Path.Combine(host.Home, ".spinup", "workspaces.json"), "not json");
        Assert.Empty(await manager.ListWorkspacesAsync());
    }

    /// <summary>
    /// Only the version on the first line matters; 0.15.5 falls below the minimum and "dev" has no
    /// number to parse.
    /// </summary>
    [Theory]
    [InlineData("Terraform v1.10.2\non linux_amd64", true, null)]
    [InlineData("Terraform v0.15.5", false, "below minimum")]
    [InlineData("Terraform dev", false, "Could not parse")]
    public async Task TerraformRunner_ChecksTheVersion(string output, bool valid, string? error)
    {
        // The fake answers every command with the same output, so the version command sees exactly
        // this text.
        var runner = new TerraformRunner(new FakeProcessRunner(0, output));

        var (isValid, _, message) = await runner.ValidateTerraformVersionAsync();

        Assert.Equal(valid, isValid);
        if (error != null) Assert.Contains(error, message);
    }

    [Fact]
    public async Task TerraformRunner_ReadsOutputValuesAsText()
    {
        // Shaped like Terraform's JSON outputs, each name holding a value object; the number 3
        // comes back as the text "3".
        var runner = new TerraformRunner(new FakeProcessRunner(0, """{"ip":{"value":"203.0.113.5"},"n":{"value":3}}"""));

        var outputs = await runner.GetOutputsAsync(".");

        Assert.Equal("203.0.113.5", outputs!["ip"]);
        Assert.Equal("3", outputs["n"]);
    }

    [Fact]
    public async Task ProcessRunner_HandsOnAnUnfinishedPromptLineWhileTheProgramWaits()
    {
        var lines = new List<string>();

        // The shell prints a prompt without a line break and sleeps for a second; PumpAsync's 200
        // ms wait hands on the unfinished line before "done" arrives, so the callback gets two
        // lines, and exit code 3 comes back unchanged.
        var (exitCode, output, _) = await new ProcessRunner().RunWithRealtimeOutputAsync(
            "sh", "-c \"printf 'Enter a value: '; sleep 1; echo done; exit 3\"", ".", lines.Add);

        Assert.Equal(3, exitCode);
        Assert.Equal(["Enter a value: ", "done"], lines);
        Assert.Contains("done", output);
    }

    [Fact]
    public async Task ProvisionService_RejectsInvalidNameBeforeAnyWork()
    {
        using var host = new SpinupHost();
        var runner = new FakeTerraformRunner();
        // No hardening or IP service is passed, so ProvisionService creates its own.
        var service = new ProvisionService(runner, new WorkspaceManager());

        // The space in "bad name" fails validation before any workspace is created or any
        // Terraform step runs.
        var result = await service.ProvisionAsync(new ProvisionRequest
            { CloudProvider = CloudProvider.AWS, Region = "r", ResourceType = ResourceType.Network, ResourceName = "bad name" });

        Assert.False(result.Success);
        Assert.Contains("letters, digits and hyphens", result.Error);
        Assert.Empty(runner.Calls);
        Assert.False(Directory.Exists(Path.Combine(host.Home, ".spinup", "workspaces", "bad name")));
    }

    [Fact]
    public async Task ProvisionService_FailingStepStopsTheChain()
    {
        using var host = new SpinupHost();
        // With plan failing only init and plan run, two progress messages are raised, and the
        // workspace stays in the index with no outputs, because outputs are stored only after a
        // successful apply.
        var runner = new FakeTerraformRunner { FailOn = "plan" };
        var service = new ProvisionService(runner, new WorkspaceManager());
        var progress = new List<string>();
        service.OnProgress += progress.Add;

        var result = await service.ProvisionAsync(new ProvisionRequest
            { CloudProvider = CloudProvider.AWS, Region = "r", ResourceType = ResourceType.Network, ResourceName = "net" });

        Assert.False(result.Success);
        Assert.Equal("plan failed", result.Error);
        Assert.Equal(["init", "plan"], runner.Calls);
        Assert.Equal(2, progress.Count);
        Assert.Null((await new WorkspaceManager().GetWorkspaceAsync("net"))!.Outputs);
    }

    [Fact]
    public async Task ProvisionService_UnknownResourceAndFailedDestroy()
    {
        using var host = new SpinupHost();
        var runner = new FakeTerraformRunner { FailOn = "destroy" };
        var manager = new WorkspaceManager();
        var service = new ProvisionService(runner, manager);
        // The workspace is created directly, without any Terraform step, so a destroy has
        // something to find.
        await manager.CreateWorkspaceAsync(new ProvisionRequest
            { CloudProvider = CloudProvider.AWS, Region = "r", ResourceType = ResourceType.VM, ResourceName = "kept" });

        Assert.Equal("Resource 'ghost' not found", (await service.PlanAsync("ghost")).Error);
        Assert.Equal("Resource 'ghost' not found", (await service.DestroyAsync("ghost")).Error);
        // A failed destroy returns its result and leaves the workspace in the index.
        Assert.False((await service.DestroyAsync("kept", autoApprove: true)).Success);
        Assert.NotNull(await manager.GetWorkspaceAsync("kept"));
    }

    [Fact]
    public async Task IpDetection_IgnoresAnAnswerThatIsNotAnAddress()
    {
        using var listener = new HttpListener();
        var port = new Random().Next(20000, 60000);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Answers only the first request, with HTML that IPAddress.TryParse rejects, so the
        // service gives null.
        _ = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            await context.Response.OutputStream.WriteAsync("<html>busy</html>"u8.ToArray());
            context.Response.Close();
        });
        using var host = new SpinupHost($"http://127.0.0.1:{port}/");

        Assert.Null(await new IpDetectionService().GetPublicIpAddressAsync());
    }

    private static StackService NewStackService(ITerraformRunner? runner = null)
    {
        var manager = new WorkspaceManager();
        var ip = new IpDetectionService();
        // ProvisionService and StackService share one WorkspaceManager and one IpDetectionService;
        // null lets ProvisionService create its own hardening service, and the default fake runner
        // succeeds at every step.
        return new StackService(new ProvisionService(runner ?? new FakeTerraformRunner(), manager, null, ip), manager, ip);
    }
}
