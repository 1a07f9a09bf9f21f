/*
 * Progress of an initial download; zero marks it as not applicable.
 */
namespace BrameRix.Models
{
    public enum InitialDownloadStatus
    {
        NotApplicable = 0,
        NotStarted = 1,
        InProgress = 2,
        Completed = 3
    }
}
