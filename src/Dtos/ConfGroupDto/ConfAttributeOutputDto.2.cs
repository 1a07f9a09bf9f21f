/*
 * One configuration attribute as returned to clients, with its target software, section and
 * subsection placement, display data, key and value, and how it relates to the default conf
 * group's value.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using BrameRix.Models;

namespace BrameRix.Dtos.ConfGroupDto
{
    public class ConfAttributeOutputDto
    {
        public long Id { get; set; }
        public string TargetSoftware { get; set; }
        public string? ConfigurationSection { get; set; }
        public long ConfigurationSectionOrder { get; set; }
        public string? ConfigurationSubSection { get; set; }
        public long ConfigurationSubSectionOrder { get; set; }
        public string DisplayName { get; set; }
        public Dictionary<string, string>? DisplayOptions { get; set; }
        public ConfAttributeType Type { get; set; }
        public string Key { get; set; }
        public string? Value { get; set; }
        public long Order { get; set; }
        /// <summary>
        /// DefaultValue is only metadata for tools and serializers; it does not assign the
        /// property.
        /// </summary>
        [DefaultValue(false)]
        public bool IsDefault { get; set; }
        public bool IsTemplate { get; set; }
        public bool IsOverridingDefaultConfGroupValue { get; set; }
        public string? DefaultConfGroupValue { get; set; }
    }
}
