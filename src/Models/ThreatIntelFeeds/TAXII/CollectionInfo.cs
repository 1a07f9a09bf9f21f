/*
 * Holds one TAXII collection's id, title, path, description and read and write flags; TaxiiFeed
 * serializes a list of these into collections.json.
 */
namespace BrameRix.Models.ThreatIntelFeeds.TAXII
{
    public class CollectionInfo
    {
        public string Id { get; set; } = null!;
        public string Title { get; set; } = null!;
        public string CollectionPath { get; set; } = null!;
        public bool CanRead { get; set; }
        public bool CanWrite { get; set; }
        public string Description { get; set; } = null!;
    }

}
