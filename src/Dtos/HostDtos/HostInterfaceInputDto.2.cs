/*
 * Carries one host network interface as input: a name limited to an allowed set of characters, and
 * a flag that says whether it is monitored.
 */
using BrameRix.Security.Validation;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.HostDtos
{
    public class HostInterfaceInputDto
    {
        /// Regex: allows only alphanumeric characters, dashes, underscores, colons, dots, and at signs.
        [RegularExpressionOnListItems("^([A-Za-z0-9\\-_:@\\.]+)$", ErrorMessage = "Interface name invalid. Interface names can only contain alphanumeric characters, dashes and dots")]
        [JsonPropertyName("name")]
        public string Name { get; set; }
        /// <summary>
        /// DefaultValue is only metadata; the initializer is what gives false when isMonitored is
        /// omitted.
        /// </summary>
        [JsonPropertyName("isMonitored")]
        [DefaultValue(false)]
        public bool IsMonitored { get; set; } = false;
    }
}
