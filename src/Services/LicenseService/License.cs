/*
 * The claims of a validated licence key: who it is for, when it starts and ends, how many clusters,
 * servers, users and AWS regions it allows, and its tier.
 */
namespace BrameRix.Services.LicenseService;

public class License
{
    public string LicenseId { get; set; } = string.Empty;
    public string ClientName { get; set; } = string.Empty;
    public DateTime StartDate { get; set; }
    public DateTime ExpiryDate { get; set; }
    public int Clusters { get; set; }
    public int Servers { get; set; }
    public int Users { get; set; }
    public int AwsRegions { get; set; }
    public LicenseType LicenseType { get; set; }
}
