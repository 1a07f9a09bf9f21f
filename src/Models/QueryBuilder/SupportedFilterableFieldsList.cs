/*
 * Builds a single static catalogue that ties each filter field name a query rule may use to the
 * property it reads on IDSRule or Indicator. It also lists the operators allowed on that field,
 * and each operator is paired with the kind of value it expects. The catalogue is filled by static
 * field initializers that run in textual order. The two model instances are created first, then
 * the Fields collection resolves PropertyInfo objects from them or through IdsRuleProperty.
 * Callers reach an entry through GetFilterableField by exact name, then consult its
 * SupportedOperators to see whether a requested operator is allowed and what value it must carry.
 * Nothing in this class changes the catalogue after type initialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrameRix.Models.QueryBuilder
{
    /// <summary>
    /// Being static, the catalogue is built the first time any member of the class is touched. The
    /// runtime runs the static initializers once even when several threads reach the class at the
    /// same time, and there is no per-instance state.
    /// </summary>
    public static class SupportedFilterableFieldsList
    {
        /// <summary>
        /// Created only so that GetType() can be called on it in the Fields initializer. Because it
        /// is built with new IDSRule(), GetType() yields exactly IDSRule, the same type that
        /// typeof(IDSRule) gives in IdsRuleProperty. It must stay declared above Fields. Static
        /// initializers run in textual order, so if Fields came first this field would still be
        /// null when the entries call GetType(). That would throw a NullReferenceException, which
        /// surfaces as a TypeInitializationException on first use of the class.
        /// </summary>
        private static IDSRule _idsRule = new IDSRule();
        /// <summary>
        /// Plays the same role for the indicator entries: only its runtime type is used, to look up
        /// Value, Score, Type and Status. It too must precede Fields in the source. Its constructor
        /// runs once, as part of this class's initialization, so any failure there would also stop
        /// the whole catalogue from loading.
        /// </summary>
        private static Indicator _indicator = new Indicator();

        /// <summary>
        /// Each entry pairs a FieldName, the exact string a rule sends, with the PropertyInfo it
        /// reads and its allowed operators. Each operator carries the value shape it expects:
        /// NotSet for IsNull, IsNotNull, IsEmpty and IsNotEmpty, which take no value; TwoIntegers
        /// for Between and NotBetween; and array types for In and NotIn. Entries that share a
        /// ModelProperty, such as the original and overriding signature action, differ only by
        /// OverrideModelProperty. GetType().GetProperty returns null for an unknown name instead of
        /// throwing. Marking the field readonly fixes only the reference: the List behind
        /// ICollection still accepts Add and Remove.
        /// </summary>
        public static readonly ICollection<FilterableField> Fields =
        [
            new() { FieldName = "idsRuleSignatureSourceCode", ModelProperty = _idsRule.GetType().GetProperty("SignatureSourceCode"), SupportedOperators = [
                new() { Operator = QueryBuilderRuleOperator.BeginsWith, ValueFieldDataType = SupportedValueDataTypes.String},
                new() { Operator = QueryBuilderRuleOperator.NotBeginsWith, ValueFieldDataType = SupportedValueDataTypes.String},
                new() { Operator = QueryBuilderRuleOperator.Contains, ValueFieldDataType = SupportedValueDataTypes.String},
                new() { Operator = QueryBuilderRuleOperator.NotContains, ValueFieldDataType = SupportedValueDataTypes.String},
                new() { Operator = QueryBuilderRuleOperator.EndsWith, ValueFieldDataType = SupportedValueDataTypes.String},
                new() { Operator = QueryBuilderRuleOperator.NotEndsWith, ValueFieldDataType = SupportedValueDataTypes.String}
            ] },
            new() { FieldName = "idsRuleOriginalSignatureAction", ModelProperty = _idsRule.GetType().GetProperty("SignatureAction"), SupportedOperators = [
                new() { Operator = QueryBuilderRuleOperator.Equal, ValueFieldDataType = SupportedValueDataTypes.String},
                new() { Operator = QueryBuilderRuleOperator.NotEqual, ValueFieldDataType = SupportedValueDataTypes.String}
            ] },
            new() { FieldName = "idsRuleOverridingSignatureAction", ModelProperty = _idsRule.GetType().GetProperty("SignatureAction"), OverrideModelProperty = _idsRule.GetType().GetProperty("SignatureActionOverride"), SupportedOperators = [
                new() { Operator = QueryBuilderRuleOperator.Equal, ValueFieldDataType = SupportedValueDataTypes.String},
                new() { Operator = QueryBuilderRuleOperator.NotEqual, ValueFieldDataType = SupportedValueDataTypes.String}
            ] },
            new() { FieldName = "idsRuleSignatureActionOverride", ModelProperty = IdsRuleProperty(nameof(IDSRule.SignatureActionOverride)), SupportedOperators = [
                new() { Operator = QueryBuilderRuleOperator.Equal, ValueFieldDataType = SupportedValueDataTypes.String},
                new() { Operator = QueryBuilderRuleOperator.NotEqual, ValueFieldDataType = SupportedValueDataTypes.String},
                new() { Operator = QueryBuilderRuleOperator.IsNotNull, ValueFieldDataType = SupportedValueDataTypes.NotSet},
                new() { Operator = QueryBuilderRuleOperator.IsNull, ValueFieldDataType = SupportedValueDataTypes.NotSet}
            ] },
            new() { FieldName = "idsRuleSid", ModelProperty = _idsRule.GetType().GetProperty("SignatureId"), SupportedOperators = [
                new() { Operator = QueryBuilderRuleOperator.Equal, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new() { Operator = QueryBuilderRuleOperator.NotEqual, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new() { Operator = QueryBuilderRuleOperator.GreaterThan, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new() { Operator = QueryBuilderRuleOperator.GreaterThanOrEqual, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new() { Operator = QueryBuilderRuleOperator.LessThan, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new() { Operator = QueryBuilderRuleOperator.LessThanOrEqual, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new() { Operator = QueryBuilderRuleOperator.Between, ValueFieldDataType = SupportedValueDataTypes.TwoIntegers},
                new() { Operator = QueryBuilderRuleOperator.NotBetween, ValueFieldDataType = SupportedValueDataTypes.TwoIntegers}
            ] },
            new() { FieldName = "idsRuleClassType", ModelProperty = _idsRule.GetType().GetProperty("SignatureClasstype"), SupportedOperators = [
                new() { Operator = QueryBuilderRuleOperator.In, ValueFieldDataType = SupportedValueDataTypes.StringsArray},
                new() { Operator = QueryBuilderRuleOperator.NotIn, ValueFieldDataType = SupportedValueDataTypes.StringsArray},
                new() { Operator = QueryBuilderRuleOperator.IsEmpty, ValueFieldDataType = SupportedValueDataTypes.NotSet},
                new() { Operator = QueryBuilderRuleOperator.IsNotEmpty, ValueFieldDataType = SupportedValueDataTypes.NotSet},
                new() { Operator = QueryBuilderRuleOperator.Contains, ValueFieldDataType = SupportedValueDataTypes.String},
                new() { Operator = QueryBuilderRuleOperator.NotContains, ValueFieldDataType = SupportedValueDataTypes.String},
                new() { Operator = QueryBuilderRuleOperator.BeginsWith, ValueFieldDataType = SupportedValueDataTypes.String},
                new() { Operator = QueryBuilderRuleOperator.NotBeginsWith, ValueFieldDataType = SupportedValueDataTypes.String},
                new() { Operator = QueryBuilderRuleOperator.EndsWith, ValueFieldDataType = SupportedValueDataTypes.String},
                new() { Operator = QueryBuilderRuleOperator.NotEndsWith, ValueFieldDataType = SupportedValueDataTypes.String}
            ] },
            new() { FieldName = "idsRuleMsg", ModelProperty = _idsRule.GetType().GetProperty("SignatureMessage"), SupportedOperators = [
                new() { Operator = QueryBuilderRuleOperator.Equal, ValueFieldDataType = SupportedValueDataTypes.String},
                new() { Operator = QueryBuilderRuleOperator.NotEqual, ValueFieldDataType = SupportedValueDataTypes.String},
                new() { Operator = QueryBuilderRuleOperator.BeginsWith, ValueFieldDataType = SupportedValueDataTypes.String},
                new() { Operator = QueryBuilderRuleOperator.NotBeginsWith, ValueFieldDataType = SupportedValueDataTypes.String},
                new() { Operator = QueryBuilderRuleOperator.Contains, ValueFieldDataType = SupportedValueDataTypes.String},
                new() { Operator = QueryBuilderRuleOperator.NotContains, ValueFieldDataType = SupportedValueDataTypes.String},
                new() { Operator = QueryBuilderRuleOperator.EndsWith, ValueFieldDataType = SupportedValueDataTypes.String},
                new() { Operator = QueryBuilderRuleOperator.NotEndsWith, ValueFieldDataType = SupportedValueDataTypes.String}
            ] },
            new() { FieldName = "idsRuleCategory", ModelProperty = _idsRule.GetType().GetProperty("Category"), SupportedOperators = [
                new() { Operator = QueryBuilderRuleOperator.In, ValueFieldDataType = SupportedValueDataTypes.IdsRuleCategoriesArray},
                new() { Operator = QueryBuilderRuleOperator.NotIn, ValueFieldDataType = SupportedValueDataTypes.IdsRuleCategoriesArray},
                new() { Operator = QueryBuilderRuleOperator.IsEmpty, ValueFieldDataType = SupportedValueDataTypes.NotSet},
                new() { Operator = QueryBuilderRuleOperator.IsNotEmpty, ValueFieldDataType = SupportedValueDataTypes.NotSet},
                new() { Operator = QueryBuilderRuleOperator.Contains, ValueFieldDataType = SupportedValueDataTypes.String},
                new() { Operator = QueryBuilderRuleOperator.NotContains, ValueFieldDataType = SupportedValueDataTypes.String},
                new() { Operator = QueryBuilderRuleOperator.BeginsWith, ValueFieldDataType = SupportedValueDataTypes.String},
                new() { Operator = QueryBuilderRuleOperator.NotBeginsWith, ValueFieldDataType = SupportedValueDataTypes.String},
                new() { Operator = QueryBuilderRuleOperator.EndsWith, ValueFieldDataType = SupportedValueDataTypes.String},
                new() { Operator = QueryBuilderRuleOperator.NotEndsWith, ValueFieldDataType = SupportedValueDataTypes.String}
            ] },
            new() { FieldName = "idsRuleStatus", ModelProperty = _idsRule.GetType().GetProperty("Status"), SupportedOperators = [
                new() { Operator = QueryBuilderRuleOperator.In, ValueFieldDataType = SupportedValueDataTypes.IdsRuleStatusesArray},
                new() { Operator = QueryBuilderRuleOperator.NotIn, ValueFieldDataType = SupportedValueDataTypes.IdsRuleStatusesArray}
            ] },
            new() { FieldName = "idsRuleOriginalSignaturePriority", ModelProperty = _idsRule.GetType().GetProperty("SignaturePriority"), SupportedOperators = [
                new() { Operator = QueryBuilderRuleOperator.Equal, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new() { Operator = QueryBuilderRuleOperator.NotEqual, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new() { Operator = QueryBuilderRuleOperator.GreaterThan, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new() { Operator = QueryBuilderRuleOperator.GreaterThanOrEqual, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new() { Operator = QueryBuilderRuleOperator.LessThan, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new() { Operator = QueryBuilderRuleOperator.LessThanOrEqual, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new() { Operator = QueryBuilderRuleOperator.Between, ValueFieldDataType = SupportedValueDataTypes.TwoIntegers},
                new() { Operator = QueryBuilderRuleOperator.NotBetween, ValueFieldDataType = SupportedValueDataTypes.TwoIntegers}
            ] },
            new() { FieldName = "idsRuleOverridingSignaturePriority", ModelProperty = _idsRule.GetType().GetProperty("SignaturePriority"), OverrideModelProperty = _idsRule.GetType().GetProperty("SignaturePriorityOverride"), SupportedOperators = [
                new() { Operator = QueryBuilderRuleOperator.Equal, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new() { Operator = QueryBuilderRuleOperator.NotEqual, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new() { Operator = QueryBuilderRuleOperator.GreaterThan, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new() { Operator = QueryBuilderRuleOperator.GreaterThanOrEqual, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new() { Operator = QueryBuilderRuleOperator.LessThan, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new() { Operator = QueryBuilderRuleOperator.LessThanOrEqual, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new() { Operator = QueryBuilderRuleOperator.Between, ValueFieldDataType = SupportedValueDataTypes.TwoIntegers},
                new() { Operator = QueryBuilderRuleOperator.NotBetween, ValueFieldDataType = SupportedValueDataTypes.TwoIntegers}
            ] },
            new() { FieldName = "idsRuleSignaturePriorityOverride", ModelProperty = IdsRuleProperty(nameof(IDSRule.SignaturePriorityOverride)), SupportedOperators = [
                new() { Operator = QueryBuilderRuleOperator.Equal, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new() { Operator = QueryBuilderRuleOperator.NotEqual, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new() { Operator = QueryBuilderRuleOperator.GreaterThan, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new() { Operator = QueryBuilderRuleOperator.GreaterThanOrEqual, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new() { Operator = QueryBuilderRuleOperator.LessThan, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new() { Operator = QueryBuilderRuleOperator.LessThanOrEqual, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new() { Operator = QueryBuilderRuleOperator.Between, ValueFieldDataType = SupportedValueDataTypes.TwoIntegers},
                new() { Operator = QueryBuilderRuleOperator.NotBetween, ValueFieldDataType = SupportedValueDataTypes.TwoIntegers},
                new() { Operator = QueryBuilderRuleOperator.IsNotNull, ValueFieldDataType = SupportedValueDataTypes.NotSet},
                new() { Operator = QueryBuilderRuleOperator.IsNull, ValueFieldDataType = SupportedValueDataTypes.NotSet}
            ] },
            new() { FieldName = "idsRuleTags", ModelProperty = _idsRule.GetType().GetProperty("RuleAttributes"), SupportedOperators = [
                new() { Operator = QueryBuilderRuleOperator.In, ValueFieldDataType = SupportedValueDataTypes.IdsRuleAttributeArray},
                new() { Operator = QueryBuilderRuleOperator.NotIn, ValueFieldDataType = SupportedValueDataTypes.IdsRuleAttributeArray}
            ] },
            new() { FieldName = "indicatorValue", ModelProperty = _indicator.GetType().GetProperty("Value"), SupportedOperators = [
                new() { Operator = QueryBuilderRuleOperator.NotEqual, ValueFieldDataType = SupportedValueDataTypes.String},
                new() { Operator = QueryBuilderRuleOperator.BeginsWith, ValueFieldDataType = SupportedValueDataTypes.String},
                new() { Operator = QueryBuilderRuleOperator.NotBeginsWith, ValueFieldDataType = SupportedValueDataTypes.String},
                new() { Operator = QueryBuilderRuleOperator.Contains, ValueFieldDataType = SupportedValueDataTypes.String},
                new() { Operator = QueryBuilderRuleOperator.NotContains, ValueFieldDataType = SupportedValueDataTypes.String},
                new() { Operator = QueryBuilderRuleOperator.EndsWith, ValueFieldDataType = SupportedValueDataTypes.String},
                new() { Operator = QueryBuilderRuleOperator.NotEndsWith, ValueFieldDataType = SupportedValueDataTypes.String},
            ] },
            new() { FieldName = "indicatorScore", ModelProperty = _indicator.GetType().GetProperty("Score"), SupportedOperators = [
                new() { Operator = QueryBuilderRuleOperator.Equal, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new() { Operator = QueryBuilderRuleOperator.NotEqual, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new() { Operator = QueryBuilderRuleOperator.GreaterThan, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new() { Operator = QueryBuilderRuleOperator.GreaterThanOrEqual, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new() { Operator = QueryBuilderRuleOperator.LessThan, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new() { Operator = QueryBuilderRuleOperator.LessThanOrEqual, ValueFieldDataType = SupportedValueDataTypes.Integer},
                new() { Operator = QueryBuilderRuleOperator.Between, ValueFieldDataType = SupportedValueDataTypes.TwoIntegers},
                new() { Operator = QueryBuilderRuleOperator.NotBetween, ValueFieldDataType = SupportedValueDataTypes.TwoIntegers}
            ] },
            new() { FieldName = "indicatorType", ModelProperty = _indicator.GetType().GetProperty("Type"), SupportedOperators = [
                new() { Operator = QueryBuilderRuleOperator.In, ValueFieldDataType = SupportedValueDataTypes.IndicatorTypeArray},
                new() { Operator = QueryBuilderRuleOperator.NotIn, ValueFieldDataType = SupportedValueDataTypes.IndicatorTypeArray}
            ] },
            new() { FieldName = "indicatorStatus", ModelProperty = _indicator.GetType().GetProperty("Status"), SupportedOperators = [
                new() { Operator = QueryBuilderRuleOperator.In, ValueFieldDataType = SupportedValueDataTypes.IndicatorStatusArray},
                new() { Operator = QueryBuilderRuleOperator.NotIn, ValueFieldDataType = SupportedValueDataTypes.IndicatorStatusArray}
            ] }
        ];

        /// <summary>
        /// Resolves a public property of IDSRule by name and fails loudly instead of yielding null.
        /// A missing property therefore stops type initialization rather than leaving an entry
        /// whose ModelProperty is null. Both callers pass nameof(IDSRule.X), so the compiler
        /// already rejects a name that no longer exists. The throw only matters for names built
        /// some other way, for example a string assembled at runtime or passed by a future caller.
        /// </summary>
        static System.Reflection.PropertyInfo IdsRuleProperty(string propertyName)
        {
            // GetProperty(string) matches public properties by exact, case-sensitive name, and the
            // ?? operator turns its null into an InvalidOperationException naming the property.
            // This runs inside the Fields initializer, so the exception is wrapped in a
            // TypeInitializationException. Every later access to the class then rethrows it. For
            // example, IdsRuleProperty("signatureId") would make even GetFilterableField unusable
            // for all fields, not just the one entry.
            return typeof(IDSRule).GetProperty(propertyName)
                ?? throw new System.InvalidOperationException(
                    $"IDSRule has no property '{propertyName}'.");
        }

        /// <summary>
        /// Returns the catalogue entry whose FieldName equals the name a query rule sends. For
        /// example, "idsRuleSid" returns the SignatureId entry, whose eight operators include
        /// Between with TwoIntegers. An unknown name, a differently cased one such as "IdsRuleSid",
        /// or null returns the default of FilterableField. Callers must check the result before
        /// reading ModelProperty, OverrideModelProperty or SupportedOperators.
        /// </summary>
        public static FilterableField GetFilterableField(string fieldName)
        {
            // Scans the entries in declaration order on every call, with no index or cache. String
            // == compares ordinally, so no culture rules or case folding apply. If two entries
            // ever shared a FieldName, the first one declared would always be returned and the
            // later one could never be reached through this method.
            return Fields.FirstOrDefault(f => f.FieldName == fieldName);
        }
    }
}
