// Stand-in for the AWSSDK.NetworkFirewall package (not served here), written from the project's callers
// and the SDK's public API reference. Constant classes, built on Amazon.Runtime.ConstantClass like the
// SDK's own: static values, a public string constructor, FindValue, and an implicit string conversion.
using Amazon.Runtime;

namespace Amazon.NetworkFirewall;

public class GeneratedRulesType : ConstantClass
{
    public static readonly GeneratedRulesType ALLOWLIST = new("ALLOWLIST");
    public static readonly GeneratedRulesType DENYLIST = new("DENYLIST");

    public GeneratedRulesType(string value) : base(value) { }
    public static GeneratedRulesType FindValue(string value) => FindValue<GeneratedRulesType>(value);
    public static implicit operator GeneratedRulesType(string value) => FindValue(value);
}

/// <summary>
/// The service's status set also has ERROR, which is missing here; the in-memory client reports
/// only ACTIVE.
/// </summary>
public class ResourceStatus : ConstantClass
{
    public static readonly ResourceStatus ACTIVE = new("ACTIVE");
    public static readonly ResourceStatus DELETING = new("DELETING");

    public ResourceStatus(string value) : base(value) { }
    public static ResourceStatus FindValue(string value) => FindValue<ResourceStatus>(value);
    public static implicit operator ResourceStatus(string value) => FindValue(value);
}

public class RuleGroupType : ConstantClass
{
    public static readonly RuleGroupType STATEFUL = new("STATEFUL");
    public static readonly RuleGroupType STATELESS = new("STATELESS");

    public RuleGroupType(string value) : base(value) { }
    public static RuleGroupType FindValue(string value) => FindValue<RuleGroupType>(value);
    public static implicit operator RuleGroupType(string value) => FindValue(value);
}

public class RuleOrder : ConstantClass
{
    public static readonly RuleOrder DEFAULT_ACTION_ORDER = new("DEFAULT_ACTION_ORDER");
    public static readonly RuleOrder STRICT_ORDER = new("STRICT_ORDER");

    public RuleOrder(string value) : base(value) { }
    public static RuleOrder FindValue(string value) => FindValue<RuleOrder>(value);
    public static implicit operator RuleOrder(string value) => FindValue(value);
}

public class StatefulAction : ConstantClass
{
    public static readonly StatefulAction ALERT = new("ALERT");
    public static readonly StatefulAction DROP = new("DROP");
    public static readonly StatefulAction PASS = new("PASS");
    public static readonly StatefulAction REJECT = new("REJECT");

    public StatefulAction(string value) : base(value) { }
    public static StatefulAction FindValue(string value) => FindValue<StatefulAction>(value);
    public static implicit operator StatefulAction(string value) => FindValue(value);
}

public class StatefulRuleDirection : ConstantClass
{
    public static readonly StatefulRuleDirection ANY = new("ANY");
    public static readonly StatefulRuleDirection FORWARD = new("FORWARD");

    public StatefulRuleDirection(string value) : base(value) { }
    public static StatefulRuleDirection FindValue(string value) => FindValue<StatefulRuleDirection>(value);
    public static implicit operator StatefulRuleDirection(string value) => FindValue(value);
}

public class StatefulRuleProtocol : ConstantClass
{
    public static readonly StatefulRuleProtocol DCERPC = new("DCERPC");
    public static readonly StatefulRuleProtocol DHCP = new("DHCP");
    public static readonly StatefulRuleProtocol DNS = new("DNS");
    public static readonly StatefulRuleProtocol FTP = new("FTP");
    public static readonly StatefulRuleProtocol HTTP = new("HTTP");
    public static readonly StatefulRuleProtocol HTTP2 = new("HTTP2");
    public static readonly StatefulRuleProtocol ICMP = new("ICMP");
    public static readonly StatefulRuleProtocol IKEV2 = new("IKEV2");
    public static readonly StatefulRuleProtocol IMAP = new("IMAP");
    public static readonly StatefulRuleProtocol IP = new("IP");
    public static readonly StatefulRuleProtocol KRB5 = new("KRB5");
    public static readonly StatefulRuleProtocol MSN = new("MSN");
    public static readonly StatefulRuleProtocol NTP = new("NTP");
    public static readonly StatefulRuleProtocol QUIC = new("QUIC");
    public static readonly StatefulRuleProtocol SMB = new("SMB");
    public static readonly StatefulRuleProtocol SMTP = new("SMTP");
    public static readonly StatefulRuleProtocol SSH = new("SSH");
    public static readonly StatefulRuleProtocol TCP = new("TCP");
    public static readonly StatefulRuleProtocol TFTP = new("TFTP");
    public static readonly StatefulRuleProtocol TLS = new("TLS");
    public static readonly StatefulRuleProtocol UDP = new("UDP");

    public StatefulRuleProtocol(string value) : base(value) { }
    public static StatefulRuleProtocol FindValue(string value) => FindValue<StatefulRuleProtocol>(value);
    public static implicit operator StatefulRuleProtocol(string value) => FindValue(value);
}
