/*
 * Holds a static catalogue of the fields a query builder rule may filter on. Each entry maps a
 * public field name to a model property looked up by reflection, and lists the operators allowed
 * on it together with the shape of value each operator expects. GetFilterableField finds an entry
 * by its exact name. The catalogue is built once, during the static initialization of
 * SupportedFilterableFieldsList, from eleven IDS rule entries followed by four indicator entries.
 */
using System.Reflection;

namespace BrameRix.Models.QueryBuilder;

/// <summary>
/// Holds two optional integers; an absent value stays null rather than becoming 0.
/// </summary>
public class TwoIntegers
{
    /// <summary>
    /// Nothing in this class relates Value1 to Value2, so neither ordering nor presence is enforced
    /// here.
    /// </summary>
    public int? Value1 { get; set; }
    public int? Value2 { get; set; }
}


/// <summary>
/// Pairs one operator with the value type a rule must carry when it uses that operator on a given
/// field. The same operator can need different value types on different fields: for example, In
/// takes StringsArray on idsRuleClassType but IdsRuleCategoriesArray on idsRuleCategory.
/// </summary>
public class SupportedOperator
{
    public QueryBuilderRuleOperator Operator { get; set; }
    /// <summary>
    /// NotSet is paired only with IsEmpty and IsNotEmpty in the catalogue, the operators that take
    /// no value.
    /// </summary>
    public SupportedValueDataTypes ValueFieldDataType { get; set; }
}


/// <summary>
/// One catalogue entry: the name a query refers to, the model property behind it and the operators
/// accepted on it; all three are nullable, though every entry in the catalogue sets them.
/// </summary>
public class FilterableField
{
    /// <summary>
    /// This is the key GetFilterableField matches with ordinal, case-sensitive string equality, so
    /// "IdsRuleSid" does not find the "idsRuleSid" entry.
    /// </summary>
    public string? FieldName { get; set; }
    /// <summary>
    /// It is filled with Type.GetProperty(name), which returns null rather than throwing when the
    /// model class has no public property of that name, so a wrong name leaves this null without
    /// any error at startup.
    /// </summary>
    public PropertyInfo? ModelProperty { get; set; }
    /// <summary>
    /// Within each list in the catalogue every operator appears at most once, so a field and an
    /// operator together determine a single value type.
    /// </summary>
    public ICollection<SupportedOperator>? SupportedOperators { get; set; }
}

/// <summary>
/// Static holder for the catalogue; its fields are initialized once, on first use of the class, in
/// the order they are written.
/// </summary>
public static class SupportedFilterableFieldsList
{
    /// <summary>
    /// Scans Fields in order and returns the first entry whose FieldName equals the argument, or
    /// null when none matches. For example, "indicatorScore" returns the entry that allows
    /// comparisons and Between/NotBetween, while "score" returns null. A null argument also returns
    /// null, since every entry has a name.
    /// </summary>
    public static FilterableField? GetFilterableField(string fieldName)
    {
        // FirstOrDefault stops at the first match, so if two entries shared a name, only the
        // earlier one could ever be returned.
        return Fields.FirstOrDefault(f => f.FieldName == fieldName);
    }

    /// <summary>
    /// These instances exist only so GetType() can be called on them for reflection; creating them
    /// runs each model's constructor once when this class is first used.
    /// </summary>
    private static IDSRule _idsRule = new IDSRule();
    private static RuleAttribute _ruleAttribute = new RuleAttribute();
    /// <summary>
    /// Supplies the PropertyInfo for the four indicator entries at the end of the list.
    /// </summary>
    private static Indicator _indicator = new Indicator();
    /// <summary>
    /// Static field initializers run in the order they are written, so _idsRule and _indicator are
    /// assigned before this list is built. If this declaration were moved above them, GetType()
    /// would run on null and the class would fail to initialize with a TypeInitializationException.
    /// The field is public and holds a mutable List, so entries added or replaced elsewhere are
    /// visible to GetFilterableField immediately.
    /// </summary>
    public static ICollection<FilterableField> Fields = new List<FilterableField>
    {
        new FilterableField
        {
            // The entries follow a few patterns. Text fields take BeginsWith, Contains and
            // EndsWith and their negations with a String value. Numeric fields take Equal,
            // NotEqual and ordering comparisons with an Integer value, plus Between and NotBetween
            // with TwoIntegers. Fields that hold a set of known values take In and NotIn with an
            // array type specific to the field. For example, a rule on idsRuleSid with GreaterThan
            // expects an Integer, but with Between it expects TwoIntegers.
            FieldName = "idsRuleSignatureSourceCode",
            ModelProperty = _idsRule.GetType().GetProperty("SignatureSourceCode"),
            SupportedOperators = new List<SupportedOperator>
            {
                new SupportedOperator{Operator = QueryBuilderRuleOperator.BeginsWith, ValueFieldDataType = SupportedValueDataTypes.String},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.NotBeginsWith, ValueFieldDataType = SupportedValueDataTypes.String},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.Contains, ValueFieldDataType = SupportedValueDataTypes.String},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.NotContains, ValueFieldDataType = SupportedValueDataTypes.String},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.EndsWith, ValueFieldDataType = SupportedValueDataTypes.String},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.NotEndsWith, ValueFieldDataType = SupportedValueDataTypes.String}
            }
        },
        new FilterableField
        {
            FieldName = "idsRuleOriginalSignatureAction",
            ModelProperty = _idsRule.GetType().GetProperty("SignatureSourceCode"),
            SupportedOperators = new List<SupportedOperator>
            {
                new SupportedOperator{Operator = QueryBuilderRuleOperator.Equal, ValueFieldDataType = SupportedValueDataTypes.String},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.NotEqual, ValueFieldDataType = SupportedValueDataTypes.String}
            }
        },
        new FilterableField
        {
            FieldName = "idsRuleOverridingSignatureAction",
            ModelProperty = _idsRule.GetType().GetProperty("SignatureAction"),
            SupportedOperators = new List<SupportedOperator>
            {
                new SupportedOperator{Operator = QueryBuilderRuleOperator.Equal, ValueFieldDataType = SupportedValueDataTypes.String},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.NotEqual, ValueFieldDataType = SupportedValueDataTypes.String}
            }
        },
        new FilterableField
        {
            FieldName = "idsRuleSid",
            ModelProperty = _idsRule.GetType().GetProperty("SignatureId"),
            SupportedOperators = new List<SupportedOperator>
            {
                new SupportedOperator{Operator = QueryBuilderRuleOperator.Equal, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.NotEqual, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.GreaterThan, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.GreaterThanOrEqual, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.LessThan, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.LessThanOrEqual, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.Between, ValueFieldDataType = SupportedValueDataTypes.TwoIntegers},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.NotBetween, ValueFieldDataType = SupportedValueDataTypes.TwoIntegers}
            }
        },
        new FilterableField
        {
            FieldName = "idsRuleClassType",
            ModelProperty = _idsRule.GetType().GetProperty("SignatureClasstype"),
            SupportedOperators = new List<SupportedOperator>
            {
                new SupportedOperator{Operator = QueryBuilderRuleOperator.In, ValueFieldDataType = SupportedValueDataTypes.StringsArray},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.NotIn, ValueFieldDataType = SupportedValueDataTypes.StringsArray},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.IsEmpty, ValueFieldDataType = SupportedValueDataTypes.NotSet},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.IsNotEmpty, ValueFieldDataType = SupportedValueDataTypes.NotSet},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.Contains, ValueFieldDataType = SupportedValueDataTypes.String},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.NotContains, ValueFieldDataType = SupportedValueDataTypes.String},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.BeginsWith, ValueFieldDataType = SupportedValueDataTypes.String},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.NotBeginsWith, ValueFieldDataType = SupportedValueDataTypes.String},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.EndsWith, ValueFieldDataType = SupportedValueDataTypes.String},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.NotEndsWith, ValueFieldDataType = SupportedValueDataTypes.String}
            }
        },
        new FilterableField
        {
            FieldName = "idsRuleMsg",
            ModelProperty = _idsRule.GetType().GetProperty("SignatureMessage"),
            SupportedOperators = new List<SupportedOperator>
            {
                new SupportedOperator{Operator = QueryBuilderRuleOperator.Equal, ValueFieldDataType = SupportedValueDataTypes.String},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.NotEqual, ValueFieldDataType = SupportedValueDataTypes.String},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.BeginsWith, ValueFieldDataType = SupportedValueDataTypes.String},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.NotBeginsWith, ValueFieldDataType = SupportedValueDataTypes.String},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.Contains, ValueFieldDataType = SupportedValueDataTypes.String},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.NotContains, ValueFieldDataType = SupportedValueDataTypes.String},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.EndsWith, ValueFieldDataType = SupportedValueDataTypes.String},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.NotEndsWith, ValueFieldDataType = SupportedValueDataTypes.String}
            }
        },
        new FilterableField
        {
            FieldName = "idsRuleCategory",
            ModelProperty = _idsRule.GetType().GetProperty("Category"),
            SupportedOperators = new List<SupportedOperator>
            {
                new SupportedOperator{Operator = QueryBuilderRuleOperator.In, ValueFieldDataType = SupportedValueDataTypes.IdsRuleCategoriesArray},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.NotIn, ValueFieldDataType = SupportedValueDataTypes.IdsRuleCategoriesArray},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.IsEmpty, ValueFieldDataType = SupportedValueDataTypes.NotSet},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.IsNotEmpty, ValueFieldDataType = SupportedValueDataTypes.NotSet},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.Contains, ValueFieldDataType = SupportedValueDataTypes.String},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.NotContains, ValueFieldDataType = SupportedValueDataTypes.String},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.BeginsWith, ValueFieldDataType = SupportedValueDataTypes.String},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.NotBeginsWith, ValueFieldDataType = SupportedValueDataTypes.String},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.EndsWith, ValueFieldDataType = SupportedValueDataTypes.String},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.NotEndsWith, ValueFieldDataType = SupportedValueDataTypes.String}
            }
        },
        new FilterableField
        {
            FieldName = "idsRuleStatus",
            ModelProperty = _idsRule.GetType().GetProperty("Status"),
            SupportedOperators = new List<SupportedOperator>
            {
                new SupportedOperator{Operator = QueryBuilderRuleOperator.In, ValueFieldDataType = SupportedValueDataTypes.IdsRuleStatusesArray},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.NotIn, ValueFieldDataType = SupportedValueDataTypes.IdsRuleStatusesArray}
            }
        },
        new FilterableField
        {
            FieldName = "idsRuleOriginalSignaturePriority",
            ModelProperty = _idsRule.GetType().GetProperty("SignatureSourceCode"),
            SupportedOperators = new List<SupportedOperator>
            {
                new SupportedOperator{Operator = QueryBuilderRuleOperator.Equal, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.NotEqual, ValueFieldDataType = SupportedValueDataTypes.Integer}
            }
        },
        new FilterableField
        {
            FieldName = "idsRuleOverridingSignaturePriority",
            ModelProperty = _idsRule.GetType().GetProperty("SignaturePriority"),
            SupportedOperators = new List<SupportedOperator>
            {
                new SupportedOperator{Operator = QueryBuilderRuleOperator.Equal, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.NotEqual, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.GreaterThan, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.GreaterThanOrEqual, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.LessThan, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.LessThanOrEqual, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.Between, ValueFieldDataType = SupportedValueDataTypes.TwoIntegers},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.NotBetween, ValueFieldDataType = SupportedValueDataTypes.TwoIntegers}
            }
        },
        new FilterableField
        {
            FieldName = "idsRuleTags",
            ModelProperty = _idsRule.GetType().GetProperty("RuleAttributes"),
            SupportedOperators = new List<SupportedOperator>
            {
                new SupportedOperator{Operator = QueryBuilderRuleOperator.In, ValueFieldDataType = SupportedValueDataTypes.IdsRuleAttributeArray},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.NotIn, ValueFieldDataType = SupportedValueDataTypes.IdsRuleAttributeArray}
            }
        },
        new FilterableField
        {
            FieldName = "indicatorValue",
            ModelProperty = _indicator.GetType().GetProperty("Value"),
            SupportedOperators = new List<SupportedOperator>
            {
                new SupportedOperator{Operator = QueryBuilderRuleOperator.NotEqual, ValueFieldDataType = SupportedValueDataTypes.String},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.BeginsWith, ValueFieldDataType = SupportedValueDataTypes.String},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.NotBeginsWith, ValueFieldDataType = SupportedValueDataTypes.String},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.Contains, ValueFieldDataType = SupportedValueDataTypes.String},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.NotContains, ValueFieldDataType = SupportedValueDataTypes.String},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.EndsWith, ValueFieldDataType = SupportedValueDataTypes.String},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.NotEndsWith, ValueFieldDataType = SupportedValueDataTypes.String}
            }
        },
        new FilterableField
        {
            FieldName = "indicatorScore",
            ModelProperty = _indicator.GetType().GetProperty("Score"),
            SupportedOperators = new List<SupportedOperator>
            {
                new SupportedOperator{Operator = QueryBuilderRuleOperator.Equal, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.NotEqual, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.GreaterThan, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.GreaterThanOrEqual, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.LessThan, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.LessThanOrEqual, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.Between, ValueFieldDataType = SupportedValueDataTypes.TwoIntegers},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.NotBetween, ValueFieldDataType = SupportedValueDataTypes.TwoIntegers}
            }
        },
        new FilterableField
        {
            FieldName = "indicatorType",
            ModelProperty = _indicator.GetType().GetProperty("Type"),
            SupportedOperators = new List<SupportedOperator>
            {
                new SupportedOperator{Operator = QueryBuilderRuleOperator.In, ValueFieldDataType = SupportedValueDataTypes.IndicatorTypeArray},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.NotIn, ValueFieldDataType = SupportedValueDataTypes.IndicatorTypeArray}
            }
        },
        new FilterableField
        {
            FieldName = "indicatorStatus",
            ModelProperty = _indicator.GetType().GetProperty("Status"),
            SupportedOperators = new List<SupportedOperator>
            {
                new SupportedOperator{Operator = QueryBuilderRuleOperator.In, ValueFieldDataType = SupportedValueDataTypes.IndicatorStatusArray},
                new SupportedOperator{Operator = QueryBuilderRuleOperator.NotIn, ValueFieldDataType = SupportedValueDataTypes.IndicatorStatusArray}
            }
        }
    };
}
