/*
 * Captures one Terraform run: success flag, exit code, output and error text, and parsed outputs.
 */
namespace Lorvivio.Spinup.Core.Models;

public class TerraformResult
{
    public bool Success { get; set; }
    public string Output { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
    public int ExitCode { get; set; }
    public Dictionary<string, string>? Outputs { get; set; }
}
