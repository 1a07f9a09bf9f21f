// Stand-in for the AWSSDK.NetworkFirewall package (not served here), written from the project's callers
// and the SDK's public API reference. The client keeps rule groups in memory, in one store shared by all
// clients of the process and keyed by access key, region, rule group type and name, so a second client
// with the same credentials and region (for example a test's) sees what the first one created.
// Test hooks (not in the real SDK): StoredRuleGroups and ClearStoredRuleGroups.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Amazon.NetworkFirewall.Model;
using Amazon.Runtime;

namespace Amazon.NetworkFirewall;

/// <summary>
/// Answers the five rule-group calls from a static dictionary under one lock instead of calling the
/// service, so each returned task is already completed or faulted and nothing outlives the process.
/// Every failure comes back as a faulted task rather than being thrown, including a null request,
/// cancellation and use after Dispose, and rule-group errors carry status 400. Create and Update
/// count rules against the stated capacity, Update demands the current update token and issues a
/// new one, and Delete removes the entry at once.
/// </summary>
public class AmazonNetworkFirewallClient : IDisposable
{
    /// <summary>A read-only copy of one stored rule group (test hook).</summary>
    public sealed record StoredRuleGroup(
        string AccessKey, string Region, string Name, string Arn, string Type, int Capacity,
        string? Description, RuleGroup RuleGroup, string UpdateToken, string Status, int RuleCount);

    private sealed class Entry
    {
        public required string AccessKey, Region, Name, Arn, UpdateToken;
        public required RuleGroupType Type;
        public required int Capacity;
        public required RuleGroup RuleGroup;
        public string? Description;
        public List<Tag>? Tags;
        public EncryptionConfiguration? EncryptionConfiguration;
    }

    private static readonly object Gate = new();
    private static readonly Dictionary<(string AccessKey, string Region, string Type, string Name), Entry> Store = new();

    private readonly string _accessKey;
    private readonly string _region;
    private readonly string _account;
    private bool _disposed;

    public AmazonNetworkFirewallClient(string awsAccessKeyId, string awsSecretAccessKey, RegionEndpoint region)
        : this(awsAccessKeyId, awsSecretAccessKey, new AmazonNetworkFirewallConfig { RegionEndpoint = region })
    {
    }

    public AmazonNetworkFirewallClient(string awsAccessKeyId, string awsSecretAccessKey, AmazonNetworkFirewallConfig clientConfig)
    {
        if (string.IsNullOrEmpty(awsAccessKeyId)) throw new ArgumentNullException(nameof(awsAccessKeyId));
        if (string.IsNullOrEmpty(awsSecretAccessKey)) throw new ArgumentNullException(nameof(awsSecretAccessKey));
        ArgumentNullException.ThrowIfNull(clientConfig);
        // Only the access key is kept: requests are never signed, so any non-empty secret is
        // accepted, while the service rejects a signature made with a wrong secret.
        _accessKey = awsAccessKeyId;
        _region = clientConfig.RegionEndpoint?.SystemName
                  ?? throw new AmazonClientException("No RegionEndpoint or ServiceURL configured");
        // A stable 12-digit account id derived from the access key, used in ARNs.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(awsAccessKeyId));
        _account = (BitConverter.ToUInt64(hash, 0) % 1_000_000_000_000UL).ToString("D12");
    }

    /// <summary>Snapshot of every rule group held in memory, for all clients (test hook).</summary>
    public static IReadOnlyList<StoredRuleGroup> StoredRuleGroups
    {
        get
        {
            lock (Gate)
            {
                return Store.Values
                    .OrderBy(e => e.AccessKey, StringComparer.Ordinal).ThenBy(e => e.Region, StringComparer.Ordinal)
                    .ThenBy(e => e.Name, StringComparer.Ordinal).ThenBy(e => e.Type.Value, StringComparer.Ordinal)
                    .Select(e => new StoredRuleGroup(e.AccessKey, e.Region, e.Name, e.Arn, e.Type.Value, e.Capacity,
                        e.Description, Copy(e.RuleGroup)!, e.UpdateToken, ResourceStatus.ACTIVE.Value, CountRules(e.RuleGroup)))
                    .ToList();
            }
        }
    }

    /// <summary>Empties the in-memory store (test hook).</summary>
    public static void ClearStoredRuleGroups()
    {
        lock (Gate) Store.Clear();
    }

    public Task<CreateRuleGroupResponse> CreateRuleGroupAsync(CreateRuleGroupRequest request, CancellationToken cancellationToken = default)
        => Run(request, cancellationToken, () =>
        {
            ValidateName(request.RuleGroupName);
            if (request.Type is null)
                throw Error<InvalidRequestException>("Type is required.");
            if (request.Capacity is not > 0)
                throw Error<InvalidRequestException>("Capacity is required and must be greater than 0.");
            var ruleGroup = BuildRuleGroup(request.Rules, request.RuleGroup);
            CheckCapacity(ruleGroup, request.Capacity.Value, request.RuleGroupName);

            var key = (_accessKey, _region, request.Type.Value, request.RuleGroupName);
            if (Store.ContainsKey(key))
                throw Error<InvalidRequestException>($"A resource with the specified name already exists: {request.RuleGroupName}");

            var kind = request.Type == RuleGroupType.STATELESS ? "stateless" : "stateful";
            var entry = new Entry
            {
                AccessKey = _accessKey, Region = _region, Name = request.RuleGroupName, Type = request.Type,
                Arn = $"arn:aws:network-firewall:{_region}:{_account}:{kind}-rulegroup/{request.RuleGroupName}",
                UpdateToken = Guid.NewGuid().ToString(), Capacity = request.Capacity.Value, RuleGroup = ruleGroup,
                Description = request.Description, Tags = Copy(request.Tags),
            };
            Store[key] = entry;
            return new CreateRuleGroupResponse
            {
                RuleGroupResponse = ToResponse(entry), UpdateToken = entry.UpdateToken, HttpStatusCode = HttpStatusCode.OK
            };
        });

    public Task<DescribeRuleGroupResponse> DescribeRuleGroupAsync(DescribeRuleGroupRequest request, CancellationToken cancellationToken = default)
        => Run(request, cancellationToken, () =>
        {
            var entry = Find(request.RuleGroupArn, request.RuleGroupName, request.Type);
            return new DescribeRuleGroupResponse
            {
                RuleGroup = Copy(entry.RuleGroup), RuleGroupResponse = ToResponse(entry),
                UpdateToken = entry.UpdateToken, HttpStatusCode = HttpStatusCode.OK
            };
        });

    public Task<UpdateRuleGroupResponse> UpdateRuleGroupAsync(UpdateRuleGroupRequest request, CancellationToken cancellationToken = default)
        => Run(request, cancellationToken, () =>
        {
            var entry = Find(request.RuleGroupArn, request.RuleGroupName, request.Type);
            if (string.IsNullOrEmpty(request.UpdateToken) || request.UpdateToken != entry.UpdateToken)
                throw Error<InvalidTokenException>(
                    "The token you provided is stale or isn't valid for the operation.");
            var ruleGroup = BuildRuleGroup(request.Rules, request.RuleGroup);
            CheckCapacity(ruleGroup, entry.Capacity, entry.Name);

            entry.RuleGroup = ruleGroup;
            if (request.Description is not null) entry.Description = request.Description;
            if (request.EncryptionConfiguration is not null) entry.EncryptionConfiguration = Copy(request.EncryptionConfiguration);
            entry.UpdateToken = Guid.NewGuid().ToString();
            return new UpdateRuleGroupResponse { RuleGroupResponse = ToResponse(entry), HttpStatusCode = HttpStatusCode.OK };
        });

    public Task<DeleteRuleGroupResponse> DeleteRuleGroupAsync(DeleteRuleGroupRequest request, CancellationToken cancellationToken = default)
        => Run(request, cancellationToken, () =>
        {
            var entry = Find(request.RuleGroupArn, request.RuleGroupName, request.Type);
            // The entry is gone at once and no check for use by a firewall policy is made; the
            // service first reports the group as DELETING and rejects deleting one that a policy
            // still references.
            Store.Remove((entry.AccessKey, entry.Region, entry.Type.Value, entry.Name));
            return new DeleteRuleGroupResponse { HttpStatusCode = HttpStatusCode.OK };
        });

    public Task<ListRuleGroupsResponse> ListRuleGroupsAsync(ListRuleGroupsRequest request, CancellationToken cancellationToken = default)
        => Run(request, cancellationToken, () => new ListRuleGroupsResponse
        {
            RuleGroups = Store.Values
                .Where(e => e.AccessKey == _accessKey && e.Region == _region)
                .OrderBy(e => e.Name, StringComparer.Ordinal)
                .Select(e => new RuleGroupMetadata { Name = e.Name, Arn = e.Arn })
                .ToList(),
            HttpStatusCode = HttpStatusCode.OK
        });

    public void Dispose()
    {
        _disposed = true;
        GC.SuppressFinalize(this);
    }

    private Task<T> Run<T>(object request, CancellationToken cancellationToken, Func<T> operation)
    {
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            ArgumentNullException.ThrowIfNull(request);
            cancellationToken.ThrowIfCancellationRequested();
            lock (Gate) return Task.FromResult(operation());
        }
        catch (Exception e)
        {
            return Task.FromException<T>(e);
        }
    }

    private Entry Find(string? arn, string? name, RuleGroupType? type)
    {
        if (string.IsNullOrEmpty(arn) && string.IsNullOrEmpty(name))
            throw Error<InvalidRequestException>("You must specify the ARN or the name, and you can specify both.");
        var matches = Store.Values.Where(e => e.AccessKey == _accessKey && e.Region == _region
                                              && (string.IsNullOrEmpty(arn) || e.Arn == arn)
                                              && (string.IsNullOrEmpty(name) || e.Name == name)
                                              && (type is null || e.Type == type)).ToList();
        return matches.Count switch
        {
            0 => throw Error<ResourceNotFoundException>($"Unable to locate a resource using the parameters provided: {arn ?? name}"),
            1 => matches[0],
            _ => throw Error<InvalidRequestException>("Type is required when the name matches more than one rule group."),
        };
    }

    private static void ValidateName(string? name)
    {
        if (string.IsNullOrEmpty(name) || name.Length > 128 || !name.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
            throw Error<InvalidRequestException>("RuleGroupName must be 1-128 characters of letters, digits and hyphens.");
    }

    /// <summary>The stored rule group: a copy of the given object, with the Suricata text (if any) as its rules.</summary>
    private static RuleGroup BuildRuleGroup(string? rules, RuleGroup? ruleGroup)
    {
        var result = Copy(ruleGroup) ?? new RuleGroup();
        if (!string.IsNullOrEmpty(rules))
            result.RulesSource = new RulesSource { RulesString = rules };
        if (result.RulesSource is null)
            throw Error<InvalidRequestException>("You must provide either Rules or a RuleGroup with a RulesSource.");
        return result;
    }

    private static void CheckCapacity(RuleGroup ruleGroup, int capacity, string name)
    {
        var count = CountRules(ruleGroup);
        if (count > capacity)
            throw Error<LimitExceededException>(
                $"The rule group {name} holds {count} rules, which exceeds its capacity of {capacity}.");
    }

    /// <summary>
    /// Each stateless rule counts as one unit here, while the service works out a stateless rule's
    /// capacity from its match settings, so a group accepted here can exceed the real limit.
    /// </summary>
    private static int CountRules(RuleGroup ruleGroup)
    {
        var source = ruleGroup.RulesSource;
        if (source is null) return 0;
        if (source.RulesString is not null)
            return source.RulesString.Split('\n').Select(l => l.Trim()).Count(l => l.Length > 0 && !l.StartsWith('#'));
        if (source.StatefulRules is not null) return source.StatefulRules.Count;
        if (source.RulesSourceList is not null) return source.RulesSourceList.Targets?.Count ?? 0;
        return source.StatelessRulesAndCustomActions?.StatelessRules?.Count ?? 0;
    }

    /// <summary>
    /// Status is always ACTIVE and the association count always 0 here, however many firewall
    /// policies would use the group; the service reports real associations and a DELETING status
    /// during deletion.
    /// </summary>
    private static RuleGroupResponse ToResponse(Entry e) => new()
    {
        RuleGroupArn = e.Arn, RuleGroupName = e.Name, RuleGroupStatus = ResourceStatus.ACTIVE, Type = e.Type,
        Capacity = e.Capacity, NumberOfAssociations = 0, EncryptionConfiguration = Copy(e.EncryptionConfiguration),
    };

    // Every error the in-memory service raises is a client error (HTTP 400), as in the real service.
    private static T Error<T>(string message) where T : AmazonNetworkFirewallException
        => (T)Activator.CreateInstance(typeof(T), message, ErrorType.Sender, typeof(T).Name,
            Guid.NewGuid().ToString(), HttpStatusCode.BadRequest)!;

    // Deep copies through JSON, so callers never share objects with the store (the real SDK hands out
    // freshly deserialised objects on every call).
    private static readonly JsonSerializerOptions CopyOptions = new() { Converters = { new ConstantClassConverterFactory() } };

    private static T? Copy<T>(T? value) where T : class
        => value is null ? null : JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value, CopyOptions), CopyOptions);

    private sealed class ConstantClassConverterFactory : JsonConverterFactory
    {
        public override bool CanConvert(Type typeToConvert) => typeof(ConstantClass).IsAssignableFrom(typeToConvert);

        public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
            => (JsonConverter)Activator.CreateInstance(typeof(ConstantClassConverter<>).MakeGenericType(typeToConvert))!;
    }

    private sealed class ConstantClassConverter<T> : JsonConverter<T> where T : ConstantClass
    {
        public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => reader.GetString() is { } s ? (T)Activator.CreateInstance(typeof(T), s)! : null;

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.Value);
    }
}
