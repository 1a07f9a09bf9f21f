// Stand-in for the Uuid7 package (UuidExtensions.Uuid7, not served here), written from the project's
// callers: they only call Uuid7.Guid(). The runtime's Guid.CreateVersion7() does the work (RFC 9562
// version 7: a millisecond Unix timestamp followed by random bits, so values sort by creation time).
namespace UuidExtensions;

public static class Uuid7
{
    /// <summary>A new time-ordered version 7 UUID.</summary>
    public static System.Guid Guid() => System.Guid.CreateVersion7();
}
