/*
 * Holds rule action keywords as lowercase string constants rather than enum values; the class is
 * static, so only the constants are used.
 */
namespace BrameRix.Models
{
    public static class SignatureAction
    {
        public const string PASS = "pass";
        public const string DROP = "drop";
        public const string ALERT = "alert";
        public const string REJECT = "reject";
        public const string REJECT_SRC = "rejectsrc";
        public const string REJECT_DST = "rejectdst";
        public const string REJECT_BOTH = "rejectboth";
    }
}
