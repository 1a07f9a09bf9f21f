/*
 * One saved version of a conf group's settings: its number, notes, author, creation time, the
 * attributes it holds and the configuration profiles tied to it.
 */
using BrameRix.Dtos.ClusterDtos;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.ConfGroupDto
{
    public class ConfSetOutputDto
    {
        public long Id { get; set; }
        public string? Notes { get; set; }
        public long Version { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedAt { get; set; }
        public ICollection<ConfAttributeOutputDto> ConfAttributes { get; set; }
        public ICollection<ConfigurationProfileOutputDto> ConfigurationProfiles { get; set; }
    }
}
