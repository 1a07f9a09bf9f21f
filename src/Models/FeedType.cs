/*
 * Five feed source kinds, numbered one to five.
 */
namespace BrameRix.Models
{
    public enum FeedType
    {
        Rules = 1,
        IOC = 2,
        MISP_Feed = 3,
        MISP_API = 4,
        TAXII = 5,
    }
}
