// Stand-in for the AWSSDK.NetworkFirewall package (not served here), written from the project's callers
// and the SDK's public API reference. Model types: only the members the project reads or sets.
// Like the SDK (version 4), collections start out null and value members are nullable; the file is
// nullable-oblivious, as the SDK's own types are.
#nullable disable

namespace Amazon.NetworkFirewall.Model;

public class RuleGroup
{
    public ReferenceSets ReferenceSets { get; set; }
    public RulesSource RulesSource { get; set; }
    public RuleVariables RuleVariables { get; set; }
    public StatefulRuleOptions StatefulRuleOptions { get; set; }
}

public class RulesSource
{
    public RulesSourceList RulesSourceList { get; set; }
    public string RulesString { get; set; }
    public List<StatefulRule> StatefulRules { get; set; }
    public StatelessRulesAndCustomActions StatelessRulesAndCustomActions { get; set; }
}

public class RulesSourceList
{
    public GeneratedRulesType GeneratedRulesType { get; set; }
    public List<string> Targets { get; set; }
    public List<string> TargetTypes { get; set; }
}

public class StatefulRule
{
    public StatefulAction Action { get; set; }
    public Header Header { get; set; }
    public List<RuleOption> RuleOptions { get; set; }
}

public class Header
{
    public string Destination { get; set; }
    public string DestinationPort { get; set; }
    public StatefulRuleDirection Direction { get; set; }
    public StatefulRuleProtocol Protocol { get; set; }
    public string Source { get; set; }
    public string SourcePort { get; set; }
}

public class RuleOption
{
    public string Keyword { get; set; }
    public List<string> Settings { get; set; }
}

public class RuleVariables
{
    public Dictionary<string, IPSet> IPSets { get; set; }
    public Dictionary<string, PortSet> PortSets { get; set; }
}

public class IPSet
{
    public List<string> Definition { get; set; }
}

public class PortSet
{
    public List<string> Definition { get; set; }
}

public class StatefulRuleOptions
{
    public RuleOrder RuleOrder { get; set; }
}

public class ReferenceSets
{
    public Dictionary<string, IPSetReference> IPSetReferences { get; set; }
}

public class IPSetReference
{
    public string ReferenceArn { get; set; }
}

public class StatelessRulesAndCustomActions
{
    public List<StatelessRule> StatelessRules { get; set; }
}

public class StatelessRule
{
    public int? Priority { get; set; }
    public RuleDefinition RuleDefinition { get; set; }
}

public class RuleDefinition
{
    public List<string> Actions { get; set; }
    public MatchAttributes MatchAttributes { get; set; }
}

public class MatchAttributes
{
    public List<Address> Destinations { get; set; }
    public List<PortRange> DestinationPorts { get; set; }
    public List<int> Protocols { get; set; }
    public List<Address> Sources { get; set; }
    public List<PortRange> SourcePorts { get; set; }
    public List<TCPFlagField> TCPFlags { get; set; }
}

public class Address
{
    public string AddressDefinition { get; set; }
}

public class PortRange
{
    public int? FromPort { get; set; }
    public int? ToPort { get; set; }
}

public class TCPFlagField
{
    public List<string> Flags { get; set; }
    public List<string> Masks { get; set; }
}

public class Tag
{
    public string Key { get; set; }
    public string Value { get; set; }
}

/// <summary>Only passed through by the callers (from a response into an update request).</summary>
public class EncryptionConfiguration
{
    public string KeyId { get; set; }
}

/// <summary>
/// Lacks the service's Description, Tags and consumed-capacity members, so a description or tags
/// set on create cannot be read back from any response here.
/// </summary>
public class RuleGroupResponse
{
    public int? Capacity { get; set; }
    public EncryptionConfiguration EncryptionConfiguration { get; set; }
    public int? NumberOfAssociations { get; set; }
    public string RuleGroupArn { get; set; }
    public string RuleGroupName { get; set; }
    public ResourceStatus RuleGroupStatus { get; set; }
    public RuleGroupType Type { get; set; }
}

public class RuleGroupMetadata
{
    public string Arn { get; set; }
    public string Name { get; set; }
}
