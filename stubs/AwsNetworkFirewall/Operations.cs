// Stand-in for the AWSSDK.NetworkFirewall package (not served here), written from the project's callers
// and the SDK's public API reference. Requests and responses of the five rule-group operations the
// project calls, with only the members it uses.
#nullable disable
using Amazon.Runtime;

namespace Amazon.NetworkFirewall.Model;

public class CreateRuleGroupRequest : AmazonWebServiceRequest
{
    public int? Capacity { get; set; }
    public string Description { get; set; }
    public RuleGroup RuleGroup { get; set; }
    public string RuleGroupName { get; set; }
    public string Rules { get; set; }
    public List<Tag> Tags { get; set; }
    public RuleGroupType Type { get; set; }
}

public class CreateRuleGroupResponse : AmazonWebServiceResponse
{
    public RuleGroupResponse RuleGroupResponse { get; set; }
    public string UpdateToken { get; set; }
}

public class DescribeRuleGroupRequest : AmazonWebServiceRequest
{
    public string RuleGroupArn { get; set; }
    public string RuleGroupName { get; set; }
    public RuleGroupType Type { get; set; }
}

public class DescribeRuleGroupResponse : AmazonWebServiceResponse
{
    public RuleGroup RuleGroup { get; set; }
    public RuleGroupResponse RuleGroupResponse { get; set; }
    public string UpdateToken { get; set; }
}

public class UpdateRuleGroupRequest : AmazonWebServiceRequest
{
    public string Description { get; set; }
    public EncryptionConfiguration EncryptionConfiguration { get; set; }
    public RuleGroup RuleGroup { get; set; }
    public string RuleGroupArn { get; set; }
    public string RuleGroupName { get; set; }
    public string Rules { get; set; }
    public RuleGroupType Type { get; set; }
    public string UpdateToken { get; set; }
}

public class UpdateRuleGroupResponse : AmazonWebServiceResponse
{
    public RuleGroupResponse RuleGroupResponse { get; set; }
}

public class DeleteRuleGroupRequest : AmazonWebServiceRequest
{
    public string RuleGroupArn { get; set; }
    public string RuleGroupName { get; set; }
    public RuleGroupType Type { get; set; }
}

public class DeleteRuleGroupResponse : AmazonWebServiceResponse
{
}

/// <summary>
/// Has no NextToken, MaxResults or filter members, so one call lists all of the caller's groups;
/// the service returns pages and a NextToken to continue from.
/// </summary>
public class ListRuleGroupsRequest : AmazonWebServiceRequest
{
}

public class ListRuleGroupsResponse : AmazonWebServiceResponse
{
    public List<RuleGroupMetadata> RuleGroups { get; set; }
}
