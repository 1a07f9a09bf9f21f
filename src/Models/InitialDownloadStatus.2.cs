/*
 * Initial download progress, with NotApplicable as 0 before the states 1 to 3.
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
