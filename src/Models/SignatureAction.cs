/*
 * String constants for Suricata rule actions, spelled as they appear in rule text.
 */
namespace BrameRix.Models
{
    /// <summary>
    /// Comparing with == is ordinal and case-sensitive, so a value such as "Alert" matches none of
    /// these.
    /// </summary>
    public static class SignatureAction {
        //https://suricata.readthedocs.io/en/suricata-5.0.0/rules/intro.html?highlight=classtype#action
        public const string PASS = "pass";
        public const string DROP = "drop";
        public const string ALERT = "alert";
        public const string REJECT = "reject";
        public const string REJECT_SRC = "rejectsrc";
        public const string REJECT_DST = "rejectdst";
        public const string REJECT_BOTH = "rejectboth";
    }    
}
