/*
 * Describes one network interface given for a service instance and whether that instance should
 * monitor it.
 */
using BrameRix.Security.Validation;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.HostDtos;

public class HostInterfaceInputDto
{
    /// <summary>
    /// One or more of letters, digits, -, _, :, @ and . are allowed, so names with spaces or
    /// slashes fail.
    /// </summary>
    [Required]
    [RegularExpressionOnListItems(@"^([A-Za-z0-9\-_:@\.]+)$", ErrorMessage = "Interface name invalid. Interface names can only contain letters, digits, dashes, underscores, dots, colons and @ (for example eno1.666, eth0:1 or ens1@if5)")]
    [JsonPropertyName("name")]
    public string Name { get; set; }

    /// <summary>
    /// DefaultValue only documents the default; an omitted isMonitored simply leaves the bool
    /// false.
    /// </summary>
    [JsonPropertyName("isMonitored")]
    [DefaultValue(false)]
    public bool IsMonitored { get; set; }   
}
