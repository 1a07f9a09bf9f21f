/*
 * Kinds of attribute recorded against a rule, numbered one to six; the first four name parts of a
 * Suricata rule, and the last two hold message metadata and user-added labels.
 */
namespace BrameRix.Models
{
    /// <summary>
    /// https://suricata.readthedocs.io/en/suricata-5.0.0/rules/meta.html?highlight=classtype#classtype
    /// 
    /// pass - ignore (stop further inspection of) the packet
    /// drop - block the packet but do not send a TCP reset; if used in IPS mode, same as 'reject'
    /// reject - send a RST/ICMP unreachable error to the sender of the matching packet
    /// rejectsrc - same as just 'reject'
    /// rejectdst - send a RST/ICMP error packet to the receiver of the matching packet.
    /// rejectboth - send RST/ICMP error packets to both sides of the conversation.
    /// alert - generate an alert
    /// 
    /// </summary>
    public enum RuleAttributeType
    {
        /// <summary>
        /// Numbering starts at one, so a default zero matches no attribute kind.
        /// </summary>
        RuleAction = 1,
        RuleProtocol = 2,
        RuleClassType = 3,
        RuleReference = 4,
        //attributes under the third section which is msg field
        RuleMetadata = 5,
        //Could be rule category, tag, etc. 
        UserAdded = 6,
    }
}
