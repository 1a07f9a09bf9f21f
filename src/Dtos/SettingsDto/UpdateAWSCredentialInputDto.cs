/*
 * Input for editing an AWS credential; unlike the add input, the secret key may be omitted.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.SettingsDto;

public class UpdateAWSCredentialInputDto
{
    [Required]
    public string Name { get; set; } = null!;

    [Required]
    public string AwsAccessKeyId { get; set; } = null!;

    public string? AwsSecretKey { get; set; }
}
