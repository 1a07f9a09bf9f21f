/*
 * Input for adding an AWS credential; all three strings, including the secret key, are required.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.SettingsDto;

public class AddAWSCredentialInputDto
{
    [Required]
    public string Name { get; set; } = null!;

    [Required]
    public string AwsAccessKeyId { get; set; } = null!;

    [Required]
    public string AwsSecretKey { get; set; } = null!;
}
