/*
 * Returns an AWS credential as JSON id, name and access key id; this shape has no secret key
 * field.
 */
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.SettingsDto;

public class AWSCredentialOutputDto
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = null!;

    [JsonPropertyName("awsAccessKeyId")]
    public string AwsAccessKeyId { get; set; } = null!;
}
