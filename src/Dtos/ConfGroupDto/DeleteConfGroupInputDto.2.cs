/*
 * Request naming the conf group to delete; a nullable Id lets Required reject a missing value.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.ConfGroupDto
{

    public class DeleteConfGroupInputDto
    {
        [Required]
        public long? Id { get; set; }
    }

}
