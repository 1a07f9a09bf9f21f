/*
 * Copies an IDSRule, its category name and its attributes into an immutable record that holds no
 * storage types. FromRule is an expression tree, so a LINQ provider such as Entity Framework Core
 * can translate the projection into a query instead of running it in memory. Attributes are split
 * by type into user-added and reference lists, and each list is sorted by Id so its order is
 * stable. All properties are required and init-only, so every instance is built whole.
 */
using BrameRix.Models;
using System.Linq.Expressions;

namespace BrameRix.Services.IDSRuleService;

/// <summary>
/// Storage-free projection of a rule for the transform layer.
/// </summary>
internal sealed record RuleTransformInput
{
    /// <summary>
    /// Projects an IDSRule aggregate into the portable transform input.
    /// </summary>
    internal static readonly Expression<Func<IDSRule, RuleTransformInput>> FromRule = r => new RuleTransformInput
    {
        Id = r.Id,
        SignatureSourceCode = r.SignatureSourceCode,
        SignatureMessage = r.SignatureMessage,
        SignatureId = r.SignatureId,
        SignatureActionOverride = r.SignatureActionOverride,
        SignaturePriorityOverride = r.SignaturePriorityOverride,
        SignatureTargetOverride = r.SignatureTargetOverride,
        SignatureThresholdOverride = r.SignatureThresholdOverride,
        CategoryName = r.Category == null ? null : r.Category.Name,
        UserAddedAttributes = r.RuleAttributes
            .Where(a => a.Type == RuleAttributeType.UserAdded)
            .OrderBy(a => a.Id)
            .Select(a => new RuleAttributeInput(a.Name, a.Value))
            .ToList(),
        ExtractedReferences = r.RuleAttributes
            .Where(a => a.Type == RuleAttributeType.RuleReference)
            .OrderBy(a => a.Id)
            .Select(a => new RuleAttributeInput(a.Name, a.Value))
            .ToList()
    };

    /// <summary>
    /// Primary key of the source rule, separate from SignatureId.
    /// </summary>
    public required long Id { get; init; }

    public required string? SignatureSourceCode { get; init; }

    public required string? SignatureMessage { get; init; }

    public required long SignatureId { get; init; }

    public required string? SignatureActionOverride { get; init; }

    public required long? SignaturePriorityOverride { get; init; }

    public required string? SignatureTargetOverride { get; init; }

    public required SignatureThreshold? SignatureThresholdOverride { get; init; }

    /// <summary>
    /// Null when the rule has no category, because the projection checks Category before reading
    /// Name.
    /// </summary>
    public required string? CategoryName { get; init; }

    /// <summary>
    /// Holds only attributes of type User, ordered by Id, and is empty when none match.
    /// </summary>
    public required IReadOnlyList<RuleAttributeInput> UserAddedAttributes { get; init; }

    /// <summary>
    /// Holds only Reference attributes, ordered by Id in the same way.
    /// </summary>
    public required IReadOnlyList<RuleAttributeInput> ExtractedReferences { get; init; }
}

/// <summary>
/// Name and new value of one attribute whose value actually changed; these make up the history
/// comment.
/// </summary>
internal sealed record RuleAttributeInput(string Name, string Value);
