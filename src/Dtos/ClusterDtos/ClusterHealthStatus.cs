namespace BrameRix.Dtos.ClusterDtos;

public enum ClusterHealthStatus
{
    /// <summary>
    /// The explicit values 0 to 2 fix each status's numeric form, whatever order members are listed
    /// in.
    /// </summary>
    Ok = 0,
    Warning = 1,
    Error = 2
}
