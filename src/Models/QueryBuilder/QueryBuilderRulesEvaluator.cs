/*
 * Builds one LINQ predicate from a tree of query-builder rules and applies it to an IQueryable
 * with Where. ApplyCustomFiltrationSettingsAsync checks and validates the root group, then walks
 * its entries: leaf rules go to BuildLeafRuleExpressionAsync, nested groups recurse through
 * BuildLeafRuleGroupExpressionAsync, and CombinePredicatesAsync folds each result into a running
 * predicate using the enclosing group's AND/OR condition. Each leaf first parses its raw string
 * value with TryToConvertValueToDataTypeAsync, according to the data type its operator declares.
 * It then builds an expression for that operator against one entity property. Every lambda is
 * built over the single ParameterExpression the caller passes in, so bodies from different rules
 * can be merged under one parameter without rewriting them.
 */
using BrameRix.Data;
using BrameRix.Helpers;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq.Expressions;
using System.Text;
using System.Text.Json;
using static BrameRix.Models.QueryBuilder.SupportedFilterableFieldsList;


namespace BrameRix.Models.QueryBuilder;
/// <summary>
/// Holds no state of its own; the only thing threaded between the methods is the
/// ParameterExpression handed down from the public entry point.
/// </summary>
public static class QueryBuilderRulesEvaluator
{
    /// <summary>
    /// The parameter must be a ParameterExpression of type TEntity, and this exact instance is
    /// reused in every leaf lambda. The returned query is the input with at most one Where added,
    /// so nothing is executed here. A null root throws ArgumentNullException; a root with no rules,
    /// or one whose Validate returns any result, throws ArgumentException.
    /// </summary>
    public static async Task<IQueryable<TEntity>> ApplyCustomFiltrationSettingsAsync<TEntity>(IQueryable<TEntity> query, QueryBuilderRulesGroup customFiltrationSettings, ParameterExpression parameter) where TEntity : class
    {
        if (customFiltrationSettings == null)
        {
            throw new ArgumentNullException("customFiltrationSettings", "No custom filtration settings provided.");
        }

        if (customFiltrationSettings.Rules.Count == 0)
        {
            throw new ArgumentException("No custom filtration Rules Provided");
        }

        // Any entry returned by the group's Validate counts as a failure, and the messages are
        // joined with commas into one exception. Validate is called here for the root group only;
        // BuildLeafRuleGroupExpressionAsync does not call it for nested groups.
        var validationResults = customFiltrationSettings.Validate(new ValidationContext(customFiltrationSettings));

        if (validationResults.Count() > 0)
        {
            throw new ArgumentException("Invalid custom filtration settings: " + string.Join(", ", validationResults.Select(v => v.ErrorMessage)));
        }

        // Starts null so that the first rule's expression is taken as-is; CombinePredicatesAsync
        // only joins once both sides exist.
        Expression<Func<TEntity, bool>>? predicate = null;

        // Combine all the rules using the group condition
        foreach (var rule in customFiltrationSettings.Rules)
        {
            // Entries that are neither a QueryBuilderRule nor a QueryBuilderRulesGroup match no
            // branch and are skipped without error.
            if (rule is QueryBuilderRule)
            {
                var query_builder_rule = (QueryBuilderRule)rule;

                var tmp = await BuildLeafRuleExpressionAsync<TEntity>(query_builder_rule, parameter);

                // Folding is left-nested: with OR and rules A, B, C the result is (A || B) || C.
                predicate = await CombinePredicatesAsync(predicate, tmp, customFiltrationSettings.Condition);
            }
            else if (rule is QueryBuilderRulesGroup)
            {
                var group_rule = (QueryBuilderRulesGroup)rule;

                // A nested group is built recursively and its whole result joins as one operand,
                // so a child group with its own condition behaves like a parenthesised clause.
                var tmp = await BuildLeafRuleGroupExpressionAsync<TEntity>(group_rule, parameter);

                predicate = await CombinePredicatesAsync(predicate, tmp, customFiltrationSettings.Condition);
            }
        }

        // The predicate stays null only if no entry matched either rule type, and then the query
        // is returned unfiltered.
        if (predicate != null)
        {
            query = query.Where(predicate);
        }

        return query;
    }

    /// <summary>
    /// Recursive counterpart of the root loop. It applies the same null and empty checks but no
    /// validation, and combines entries left-nested with this group's own Condition. It returns the
    /// predicate instead of applying it. A null result, from a group whose entries match no rule
    /// type, is absorbed by CombinePredicatesAsync in the caller.
    /// </summary>
    private static async Task<Expression<Func<TEntity, bool>>?> BuildLeafRuleGroupExpressionAsync<TEntity>(QueryBuilderRulesGroup rulesGroup, ParameterExpression parameter)
    {
        if (rulesGroup == null)
        {
            throw new ArgumentNullException("rulesGroup", "Rules Group is null");
        }

        if (rulesGroup.Rules?.Count == 0)
        {
            throw new ArgumentException("Rules Group has no rules");
        }

        Expression<Func<TEntity, bool>>? predicate = null;

        // Combine all the rules using the group condition
        foreach (var rule in rulesGroup.Rules)
        {
            if (rule is QueryBuilderRule)
            {
                var query_builder_rule = (QueryBuilderRule)rule;

                var tmp = await BuildLeafRuleExpressionAsync<TEntity>(query_builder_rule, parameter);

                predicate = await CombinePredicatesAsync(predicate, tmp, rulesGroup.Condition);
            }
            else if (rule is QueryBuilderRulesGroup)
            {
                var group_rule = (QueryBuilderRulesGroup)rule;

                var tmp = await BuildLeafRuleGroupExpressionAsync<TEntity>(group_rule, parameter);

                predicate = await CombinePredicatesAsync(predicate, tmp, rulesGroup.Condition);
            }
        }


        return predicate;
    }

    /// <summary>
    /// Builds a single-condition lambda over the shared parameter. It looks up the field definition
    /// and checks that it belongs to TEntity. It then resolves the operator against the field's
    /// supported operators, converts the raw value string and aligns the constant's type with the
    /// property type. Last, it picks an expression shape for the operator. Any mismatch along the
    /// way throws ArgumentException instead of producing a predicate.
    /// </summary>
    private static async Task<Expression<Func<TEntity, bool>>?> BuildLeafRuleExpressionAsync<TEntity>(QueryBuilderRule queryRule, ParameterExpression parameter)
    {
        // The field definition supplies ModelProperty, whose name, type and declaring type drive
        // the checks and expressions below, and SupportedOperators, which says which operators are
        // allowed and what value type each expects.
        var filterableField = SupportedFilterableFieldsList.GetFilterableField(queryRule.FilterFieldId);

        // only the properties of the current model can be filtered,
        // filterableField.ModelProperty.DeclaringType gives the class where this property is defined, so if we apply this field to filter the wrong query,
        // such as go to signature and try to filter by the rule property, it will throw an error
        if (filterableField.ModelProperty.DeclaringType != typeof(TEntity))
        {
            // The type comparison is exact, so a property declared on a base class of TEntity is
            // rejected too, because its DeclaringType is that base class.
            throw new ArgumentException($"FilterFieldId '{queryRule.FilterFieldId}' is not supported on the '{typeof(TEntity).Name}' model");
        }

        // Property access on the caller's parameter; its Type selects the Category, array and
        // string branches further down.
        var left = Expression.Property(parameter, filterableField.ModelProperty.Name);

        // here it means that Operator is unsupported 
        var filterableFieldOperator = filterableField.SupportedOperators.FirstOrDefault(o => o.Operator == queryRule.Operator);

        if (filterableFieldOperator == null)
        {
            throw new ArgumentException($"Operator '{queryRule.Operator}' is not supported for FilterFieldId '{queryRule.FilterFieldId}'");
        }
        // here it means that the value is not valid for the data type
        var (isValid, validationResult, convertedDataType, convertedValue) = await TryToConvertValueToDataTypeAsync(filterableFieldOperator.ValueFieldDataType, queryRule.Value);
        // Only isValid is used here; the ValidationResult message is dropped, and the exception
        // quotes the raw value and the expected data type instead.
        if (!isValid)
        {
            throw new ArgumentException($"Invalid value: {queryRule.Value} for {filterableFieldOperator.ValueFieldDataType} type");
        }

        Expression convertedValueExpression;

        // The four null-test operators need no comparison value. Their operator entry must declare
        // NotSet so that convertedDataType is null, because the matching operator cases below
        // throw for any other type.
        if (queryRule.Operator == QueryBuilderRuleOperator.IsEmpty || queryRule.Operator == QueryBuilderRuleOperator.IsNotEmpty ||
            queryRule.Operator == QueryBuilderRuleOperator.IsNull || queryRule.Operator == QueryBuilderRuleOperator.IsNotNull)
        {
            convertedValueExpression = Expression.Constant(null);
        }
        else
        {
            // Expression.Equal, GreaterThan and the other comparison factories need both operands
            // to be the same type, so an int parsed from the value is widened to match a long,
            // long? or int? property. Example: the value "5" against a long? property becomes
            // Convert(Constant(5L), long?).
            if (filterableField.ModelProperty.PropertyType == typeof(Int64) && convertedDataType == typeof(int))
            {
                convertedValue = Convert.ToInt64(convertedValue);
                convertedDataType = typeof(Int64);
                convertedValueExpression = Expression.Convert(Expression.Constant(convertedValue), convertedDataType);
            }
            else if (filterableField.ModelProperty.PropertyType == typeof(Int64?) && convertedDataType == typeof(int))
            {
                convertedValue = Convert.ToInt64(convertedValue);
                convertedDataType = typeof(Int64?);
                convertedValueExpression = Expression.Convert(Expression.Constant(convertedValue), convertedDataType);
            }
            else if (filterableField.ModelProperty.PropertyType == typeof(Int32?) && convertedDataType == typeof(int))
            {
                convertedValue = Convert.ToInt32(convertedValue);
                convertedDataType = typeof(int?);
                convertedValueExpression = Expression.Convert(Expression.Constant(convertedValue), convertedDataType);
            }
            else if (convertedDataType == typeof(BrameRix.Dtos.IDSRuleDtos.CategoryInputDto[]))
            {
                // Only Id and Name are copied from each DTO. Mapping to Category lets the element
                // type match a Category property when the In and NotIn cases call
                // Enumerable.Contains.
                convertedValue = ((BrameRix.Dtos.IDSRuleDtos.CategoryInputDto[])convertedValue).Select(c => new Category { Id = c.Id, Name = c.Name }).ToArray();
                convertedDataType = typeof(Category[]); // also make sure to update the elementType to type Category otherwise it will throw an error when trying to check if the value type is an array
                convertedValueExpression = Expression.Constant(convertedValue);
            }
            else
            {
                // Expression.Constant takes its type from the runtime value, so this path fits
                // properties whose type already equals the parsed type, such as a string property
                // with a String value or an int property with an Integer value.
                convertedValueExpression = Expression.Constant(Convert.ChangeType(convertedValue, convertedDataType));
            }
        }

        // Each operator case below either assigns body or throws, and the default case throws for
        // any operator not listed.
        Expression body = null;

        switch (queryRule.Operator)
        {
            case QueryBuilderRuleOperator.Equal:

                // Two string fields get their own matching rules, and every other field falls
                // through to plain equality.
                switch (filterableField.FieldName)
                {
                    case "idsRuleOriginalSignatureAction":
                        if (convertedDataType != typeof(string))
                            throw new ArgumentException("Invalid value: " + queryRule.Value + " used with Equal Operator, only string types are allowed.");

                        // Example: the value "drop" becomes the constant "drop ", so it matches
                        // text that begins with the word drop followed by a space, not a longer
                        // word that merely starts with those letters.
                        convertedValueExpression = Expression.Constant($"{convertedValue} ");

                        // idsRuleOriginalSignatureAction is stored in the db like this: "drop event any (2:s=dns.query; dns.responses.name; 4:s=dns.tls.alpn; 2226:r=both; sticky local_src local_dst flow:to_server,established; noalert;";
                        // and user may select drop event or pass or reject etc, so we only check for whether the idsRuleOriginalSignatureAction starts with the user defined value
                        body = Expression.Call(left, typeof(string).GetMethod("StartsWith", new[] { typeof(string) })!, convertedValueExpression);

                        break;
                    case "idsRuleOriginalSignaturePriority":
                        // the string can be either priority:1; or priority: 1; (notice the space after :) using sample signature messages downloaded from proofpoint hosted ids rules website 
                        var pp1 = Expression.Call(
                                            left,
                                            typeof(string).GetMethod("Contains", new[] { typeof(string) })!,
                                            Expression.Constant($"priority:{convertedValue};")
                                      );

                        var pp2 = Expression.Call(
                                            left,
                                            typeof(string).GetMethod("Contains", new[] { typeof(string) })!,
                                            Expression.Constant($"priority: {convertedValue};")
                                      );

                        // Either spelling is enough. Example: the value 1 looks for "priority:1;"
                        // or "priority: 1;", and the trailing semicolon keeps it from matching
                        // "priority:10;".
                        body = Expression.OrElse(pp1, pp2);

                        break;
                    default:
                        // Relies on the type alignment above; a constant of a different type makes
                        // Expression.Equal throw InvalidOperationException.
                        body = Expression.Equal(left, convertedValueExpression);
                        break;
                }


                break;
            case QueryBuilderRuleOperator.NotEqual:

                switch (filterableField.FieldName)
                {
                    case "idsRuleOriginalSignatureAction":
                        if (convertedDataType != typeof(string))
                            throw new ArgumentException("Invalid value: " + queryRule.Value + " used with Equal Operator, only string types are allowed.");

                        // The same trailing space as in Equal is added, and then the StartsWith is
                        // negated, so rows whose action text begins with the chosen word are
                        // excluded.
                        convertedValueExpression = Expression.Constant($"{convertedValue} ");

                        // idsRuleOriginalSignatureAction is stored in the db like this: "drop event any (2:s=dns.query; dns.responses.name; 4:s=dns.tls.alpn; 2226:r=both; sticky local_src local_dst flow:to_server,established; noalert;";
                        // and user may select drop event or pass or reject etc, so we only check for whether the idsRuleOriginalSignatureAction starts with the user defined value
                        body = Expression.Not(Expression.Call(left, typeof(string).GetMethod("StartsWith", new[] { typeof(string) })!, convertedValueExpression));

                        break;
                    case "idsRuleOriginalSignaturePriority":
                        // the string can be either priority:1; or priority: 1; (notice the space after :) using sample signature messages downloaded from proofpoint hosted ids rules website 
                        var nn1 = Expression.Call(
                                            left,
                                            typeof(string).GetMethod("Contains", new[] { typeof(string) })!,
                                            Expression.Constant($"priority:{convertedValue};")
                                      );

                        var nn2 = Expression.Call(
                                            left,
                                            typeof(string).GetMethod("Contains", new[] { typeof(string) })!,
                                            Expression.Constant($"priority: {convertedValue};")
                                      );

                        // Negating the OrElse excludes a row if either priority spelling appears
                        // in it.
                        body = Expression.Not(Expression.OrElse(nn1, nn2));

                        break;
                    default:
                        // Same operand-type requirement as the Equal default.
                        body = Expression.NotEqual(left, convertedValueExpression);
                        break;
                }

                break;
            case QueryBuilderRuleOperator.GreaterThan:

                // Only the converted value's type is checked here; if the property type has no
                // such comparison with the constant, Expression.GreaterThan throws instead.
                if (!Utils.IsNumericType(convertedDataType))
                {
                    throw new ArgumentException("Invalid value: " + queryRule.Value + " used with GreaterThan Operator, only numeric types are allowed.");
                }

                body = Expression.GreaterThan(left, convertedValueExpression);
                break;
            case QueryBuilderRuleOperator.GreaterThanOrEqual:

                if (!Utils.IsNumericType(convertedDataType))
                {
                    throw new ArgumentException("Invalid value: " + queryRule.Value + " used with GreaterThan Operator, only numeric types are allowed.");
                }

                // Same numeric check and same operand-type requirement as GreaterThan.
                body = Expression.GreaterThanOrEqual(left, convertedValueExpression);
                break;
            case QueryBuilderRuleOperator.LessThan:

                if (!Utils.IsNumericType(convertedDataType))
                {
                    throw new ArgumentException("Invalid value: " + queryRule.Value + " used with GreaterThan Operator, only numeric types are allowed.");
                }

                // Same numeric check and same operand-type requirement as GreaterThan.
                body = Expression.LessThan(left, convertedValueExpression);
                break;
            case QueryBuilderRuleOperator.LessThanOrEqual:

                if (!Utils.IsNumericType(convertedDataType))
                {
                    throw new ArgumentException("Invalid value: " + queryRule.Value + " used with GreaterThan Operator, only numeric types are allowed.");
                }

                // Same numeric check and same operand-type requirement as GreaterThan.
                body = Expression.LessThanOrEqual(left, convertedValueExpression);
                break;
            case QueryBuilderRuleOperator.In:

                // The value must have been parsed by one of the array value data types; a scalar,
                // string or TwoIntegers value is rejected.
                if (!convertedDataType.IsArray)
                {
                    throw new ArgumentException("Invalid value: " + queryRule.Value + " used with In Operator, only Arrays are allowed.");
                }

                // i have added RuleAttributeArray because the in operator will get compared against Signature.idsRuleAttribute string
                // and it will not find a match because the string will be something like this:
                // [{"Name":"category","Value":"info-gathering-unusual-client"},{"Name":"affected_product","Value":"Any"},{"Name":"attack_target","Value":"Client_and_Server"},{"Name":"deployment","Value":"Perimeter"},{"Name":"tag","Value":"DNS"},{"Name":"tag","Value":"NETWORK"}]
                if (convertedDataType == typeof(RuleAttribute[]))
                {


                    // practically rule attributes, are just like this key:value pair
                    var ruleAttributes = (RuleAttribute[])convertedValue;

                    // Starts null: the first attribute's Any call becomes the expression as-is,
                    // and later ones are joined to it with OrElse.
                    Expression rule_attribute_expression = null;

                    // we need to loop through the rule attributes and check if the value is equal to idsRuleAttributes
                    foreach (var ruleAttribute in ruleAttributes)
                    {
                        // func to convert Expression to member expression
                        // (Expression<Func<Signature, bool>>)(x => x.idsRuleAttribute.Any(v => v.Name == ruleAttribute.Name && v.Value == ruleAttribute.Value)))

                        MemberExpression param_key = Expression.Property(Expression.Constant(ruleAttribute), "Name");
                        MemberExpression param_value = Expression.Property(Expression.Constant(ruleAttribute), "Value");

                        // Create a lambda expression to check if the value is equal to the value in the array
                        // x => x.Value == value
                        var p = Expression.Parameter(typeof(RuleAttribute), "item");
                        // A fresh lambda parameter for each attribute, scoped to its own Any
                        // lambda and separate from the outer entity parameter.
                        var pkey = Expression.Property(p, "Name");
                        var pvalue = Expression.Property(p, "Value");

                        var expressionForName = Expression.Equal(pkey, param_key);
                        var expressionForValue = Expression.Equal(pvalue, param_value);

                        // Expression.And on two bool operands yields a bool that is true only when
                        // both the name and the value match.
                        var binx = Expression.And(expressionForName, expressionForValue);

                        // it will find the method defnition from the Enumerable class responsible 
                        // for the given LINQ query
                        var anyMethod = typeof(Enumerable).GetMethods()
                                                .First(m => m.Name == "Any" && m.GetParameters().Length == 2);

                        // it will create a generic method definition using the type argument RuleAttribute
                        var anyGenericMethod = anyMethod.MakeGenericMethod(typeof(RuleAttribute));

                        // final expression
                        //x => x.Value.Any(v => v.Name == ruleAttribute.Name && v.Value == ruleAttribute.Value)
                        var rule_attribute_query_with_value = Expression.Call(anyGenericMethod,
                                                                        left,
                                                                        Expression.Lambda(binx, p));

                        // Example: attributes [{category, X}, {tag, DNS}] give left.Any(name is
                        // category and value is X) || left.Any(name is tag and value is DNS), so
                        // one matching pair is enough for the row to pass.
                        rule_attribute_expression = rule_attribute_expression != null ? Expression.OrElse(rule_attribute_expression, rule_attribute_query_with_value) : rule_attribute_query_with_value;

                    }

                    // Conversion rejects an empty attribute array, so the loop runs at least once
                    // and body is set.
                    body = rule_attribute_expression;

                }
                else
                {
                    // Builds Enumerable.Contains<T>(values, property): the row matches when its
                    // property value is one of the supplied elements, for example new[] {"a",
                    // "b"}.Contains(x.Prop). T is the array's element type and must equal the
                    // property type, which is why Category DTOs were mapped earlier.
                    body = Expression.Call(typeof(Enumerable), "Contains", new[] { convertedDataType.GetElementType()! }, convertedValueExpression, left);
                }
                break;
            case QueryBuilderRuleOperator.NotIn:

                if (!convertedDataType.IsArray)
                {
                    throw new ArgumentException("Invalid value: " + queryRule.Value + " used with NotIn Operator, only Arrays are allowed.");
                }

                if (convertedDataType == typeof(RuleAttribute[]))
                {
                    // practically rule attributes, are just like this key:value pair
                    var ruleAttributes = (RuleAttribute[])convertedValue;

                    Expression rule_attribute_expression = null;

                    // we need to loop through the rule attributes and check if the value is equal to idsRuleAttributes
                    foreach (var ruleAttribute in ruleAttributes)
                    {
                        // func to convert Expression to member expression
                        // (Expression<Func<Signature, bool>>)(x => x.Value.Any(v => v.Name == ruleAttribute.Name && v.Value == ruleAttribute.Value)))
                        MemberExpression param_key = Expression.Property(Expression.Constant(ruleAttribute), "Name");
                        MemberExpression param_value = Expression.Property(Expression.Constant(ruleAttribute), "Value");

                        // Create a lambda expression to check if the value is equal to the value in the array
                        // x => x.Value == value
                        var p = Expression.Parameter(typeof(RuleAttribute), "item");
                        var pkey = Expression.Property(p, "Name");
                        var pvalue = Expression.Property(p, "Value");

                        var expressionForName = Expression.Equal(pkey, param_key);
                        var expressionForValue = Expression.Equal(pvalue, param_value);

                        var binx = Expression.And(expressionForName, expressionForValue);

                        // it will find the method defnition from the Enumerable class responsible 
                        // for the given LINQ query
                        var anyMethod = typeof(Enumerable).GetMethods()
                                                .First(m => m.Name == "Any" && m.GetParameters().Length == 2);

                        // it will create a generic method definition using the type argument RuleAttribute
                        var anyGenericMethod = anyMethod.MakeGenericMethod(typeof(RuleAttribute));

                        // final expression
                        //x => !x.Value.Any(v => v.Name == ruleAttribute.Name && v.Value == ruleAttribute.Value)
                        var rule_attribute_query_with_value = Expression.Call(anyGenericMethod,
                                                                        left,
                                                                        Expression.Lambda(binx, p));

                        rule_attribute_expression = rule_attribute_expression != null ? Expression.OrElse(rule_attribute_expression, rule_attribute_query_with_value) : rule_attribute_query_with_value;

                    }

                    // Negating the OR of the Any calls keeps only rows that have none of the given
                    // name/value pairs.
                    body = Expression.Not(rule_attribute_expression);
                }
                else
                {
                    // Keeps rows whose property value is not among the supplied elements.
                    body = Expression.Not(Expression.Call(typeof(Enumerable), "Contains", new[] { convertedDataType.GetElementType()! }, convertedValueExpression, left));
                }

                break;
            case QueryBuilderRuleOperator.Between:

                // The range itself was checked during conversion: both ends are present and Value1
                // is strictly below Value2.
                if (convertedDataType != typeof(TwoIntegers))
                {
                    throw new ArgumentException("Invalid value: " + queryRule.Value + " used with Between Operator, only TwoIntegers are allowed.");
                }

                TwoIntegers two_integers_data = (TwoIntegers)convertedValue;


                Expression convertedValue1Expression_b;
                Expression convertedValue2Expression_b;

                // Constant types follow the property: long for a long property, long? for a long?
                // property, and otherwise the runtime type of Value1 and Value2 as they are.
                if (filterableField.ModelProperty.PropertyType == typeof(Int64))
                {
                    convertedValue1Expression_b = Expression.Constant(Convert.ToInt64(two_integers_data.Value1));
                    convertedValue2Expression_b = Expression.Constant(Convert.ToInt64(two_integers_data.Value2));
                }
                else if (filterableField.ModelProperty.PropertyType == typeof(Int64?))
                {
                    convertedValue1Expression_b = Expression.Constant(Convert.ToInt64(two_integers_data.Value1));
                    convertedValue1Expression_b = Expression.Convert(convertedValue1Expression_b, typeof(Int64?));
                    convertedValue2Expression_b = Expression.Constant(Convert.ToInt64(two_integers_data.Value2));
                    convertedValue2Expression_b = Expression.Convert(convertedValue2Expression_b, typeof(Int64?));
                }
                else
                {
                    convertedValue1Expression_b = Expression.Constant(two_integers_data.Value1);
                    convertedValue2Expression_b = Expression.Constant(two_integers_data.Value2);
                }

                // Inclusive on both ends: {Value1: 10, Value2: 20} matches 10, 15 and 20 but not 9
                // or 21.
                body = Expression.And(
                                        Expression.GreaterThanOrEqual(left, convertedValue1Expression_b),
                                        Expression.LessThanOrEqual(left, convertedValue2Expression_b)
                               );
                break;
            case QueryBuilderRuleOperator.NotBetween:

                if (convertedDataType != typeof(TwoIntegers))
                {
                    throw new ArgumentException("Invalid value: " + queryRule.Value + " used with NotBetween Operator, only TwoIntegers are allowed.");
                }

                TwoIntegers two_integers_data_nb = (TwoIntegers)convertedValue;


                Expression convertedValue1Expression_nb;
                Expression convertedValue2Expression_nb;

                if (filterableField.ModelProperty.PropertyType == typeof(Int64))
                {
                    convertedValue1Expression_nb = Expression.Constant(Convert.ToInt64(two_integers_data_nb.Value1));
                    convertedValue2Expression_nb = Expression.Constant(Convert.ToInt64(two_integers_data_nb.Value2));
                }
                else if (filterableField.ModelProperty.PropertyType == typeof(Int64?))
                {
                    convertedValue1Expression_nb = Expression.Constant(Convert.ToInt64(two_integers_data_nb.Value1));
                    convertedValue1Expression_nb = Expression.Convert(convertedValue1Expression_nb, typeof(Int64?));
                    convertedValue2Expression_nb = Expression.Constant(Convert.ToInt64(two_integers_data_nb.Value2));
                    convertedValue2Expression_nb = Expression.Convert(convertedValue2Expression_nb, typeof(Int64?));
                }
                else
                {
                    convertedValue1Expression_nb = Expression.Constant(two_integers_data_nb.Value1);
                    convertedValue2Expression_nb = Expression.Constant(two_integers_data_nb.Value2);
                }


                // For a long? property, rows whose value is null are added explicitly, so they
                // count as outside the range and do not depend on how a null comparison is
                // evaluated.
                if (filterableField.ModelProperty.PropertyType == typeof(Int64?))
                {
                    body = Expression.OrElse(
                                            Expression.Not(Expression.And(
                                                                Expression.GreaterThanOrEqual(left, convertedValue1Expression_nb),
                                                                Expression.LessThanOrEqual(left, convertedValue2Expression_nb))
                                                           ),
                                            Expression.Equal(left, Expression.Constant(null, typeof(Int64?))));

                }
                else
                {
                    // For other properties this is the plain complement: {10, 20} keeps 9 and 21
                    // and drops 10 through 20.
                    body = Expression.Not(Expression.And(
                                                                Expression.GreaterThanOrEqual(left, convertedValue1Expression_nb),
                                                                Expression.LessThanOrEqual(left, convertedValue2Expression_nb))
                                                            );
                }


                break;
            case QueryBuilderRuleOperator.BeginsWith:

                if (convertedDataType != typeof(string))
                {
                    throw new ArgumentException("Invalid value: " + queryRule.Value + " used with BeginsWith Operator, only string types are allowed.");
                }

                // For a Category property the text operators compare against its Name; other
                // properties are used directly as strings.
                if (left.Type == typeof(Category))
                {
                    body = Expression.Call(Expression.Property(left, "Name"), typeof(string).GetMethod("StartsWith", new[] { typeof(string) })!, convertedValueExpression);
                }
                else
                {
                    body = Expression.Call(left, typeof(string).GetMethod("StartsWith", new[] { typeof(string) })!, convertedValueExpression);
                }

                break;
            case QueryBuilderRuleOperator.NotBeginsWith:

                if (convertedDataType != typeof(string))
                {
                    throw new ArgumentException("Invalid value: " + queryRule.Value + " used with NotBeginsWith Operator, only string types are allowed.");
                }

                if (left.Type == typeof(Category))
                {
                    // Rows with no Category (null) count as not beginning with the text, so they
                    // are kept.
                    body = Expression.OrElse(
                                                Expression.Not(Expression.Call(Expression.Property(left, "Name"), typeof(string).GetMethod("StartsWith",
                                                                         new[] { typeof(string) })!, convertedValueExpression)),
                                                Expression.Equal(left, Expression.Constant(null)));
                }
                else
                {
                    body = Expression.Not(Expression.Call(left, typeof(string).GetMethod("StartsWith",
                                                                         new[] { typeof(string) })!, convertedValueExpression));
                }

                break;
            case QueryBuilderRuleOperator.Contains:

                if (convertedDataType != typeof(string))
                {
                    throw new ArgumentException("Invalid value: " + queryRule.Value + " used with Contains Operator, only string types are allowed.");
                }

                if (left.Type == typeof(Category))
                {
                    body = Expression.Call(Expression.Property(left, "Name"), typeof(string).GetMethod("Contains", new[] { typeof(string) })!, convertedValueExpression);
                }
                else
                {
                    body = Expression.Call(left, typeof(string).GetMethod("Contains", new[] { typeof(string) })!, convertedValueExpression);
                }

                break;
            case QueryBuilderRuleOperator.NotContains:

                if (convertedDataType != typeof(string))
                {
                    throw new ArgumentException("Invalid value: " + queryRule.Value + " used with NotContains Operator, only string types are allowed.");
                }

                if (left.Type == typeof(Category))
                {
                    // As with NotBeginsWith, a null Category counts as not containing the text and
                    // is kept.
                    body = Expression.OrElse(
                                                Expression.Not(Expression.Call(Expression.Property(left, "Name"), typeof(string).GetMethod("Contains",
                                                                             new[] { typeof(string) })!, convertedValueExpression)),
                                                Expression.Equal(left, Expression.Constant(null)));
                }
                else
                {
                    body = Expression.Not(Expression.Call(left, typeof(string).GetMethod("Contains",
                                                                         new[] { typeof(string) })!, convertedValueExpression));
                }

                break;
            case QueryBuilderRuleOperator.EndsWith:

                if (convertedDataType != typeof(string))
                {
                    throw new ArgumentException("Invalid value: " + queryRule.Value + " used with EndsWith Operator, only string types are allowed.");
                }

                if (left.Type == typeof(Category))
                {
                    // Same split as BeginsWith and Contains: a Category is matched through its
                    // Name, anything else directly.
                    body = Expression.Call(Expression.Property(left, "Name"), typeof(string).GetMethod("EndsWith", new[] { typeof(string) })!, convertedValueExpression);
                }
                else
                {
                    body = Expression.Call(left, typeof(string).GetMethod("EndsWith", new[] { typeof(string) })!, convertedValueExpression);
                }

                break;
            case QueryBuilderRuleOperator.NotEndsWith:

                if (convertedDataType != typeof(string))
                {
                    throw new ArgumentException("Invalid value: " + queryRule.Value + " used with NotEndsWith Operator, only string types are allowed.");
                }

                if (left.Type == typeof(Category))
                {
                    body = Expression.Not(Expression.Call(Expression.Property(left, "Name"), typeof(string).GetMethod("EndsWith",
                                                                         new[] { typeof(string) })!, convertedValueExpression));
                }
                else
                {
                    body = Expression.Not(Expression.Call(left, typeof(string).GetMethod("EndsWith",
                                                                         new[] { typeof(string) })!, convertedValueExpression));
                }

                break;
            case QueryBuilderRuleOperator.IsEmpty:

                // IsEmpty takes no value, so its operator entry must declare NotSet; any parsed
                // type throws here.
                if (convertedDataType != null)
                {
                    throw new ArgumentException("Invalid value: " + queryRule.Value + " used with IsEmpty Operator, only null type is allowed.");
                }

                // What counts as empty depends on the property type: an array of length zero, a
                // missing Category, or otherwise null or the empty string. The comparison with
                // string.Empty makes the last branch fit string properties.
                if (left.Type.IsArray)
                {
                    body = Expression.Equal(Expression.ArrayLength(left), Expression.Constant(0));
                }
                else if (left.Type == typeof(Category))
                {
                    body = Expression.Equal(left, Expression.Constant(null));
                }
                else
                {
                    body = Expression.OrElse(Expression.Equal(left, Expression.Constant(null)), Expression.Equal(left, Expression.Constant(string.Empty)));
                }

                break;
            case QueryBuilderRuleOperator.IsNotEmpty:

                if (convertedDataType != null)
                {
                    throw new ArgumentException("Invalid value: " + queryRule.Value + " used with IsNotEmpty Operator, only null type is allowed.");
                }

                if (left.Type.IsArray)
                {
                    body = Expression.NotEqual(Expression.ArrayLength(left), Expression.Constant(0));
                }
                else if (left.Type == typeof(Category))
                {
                    body = Expression.NotEqual(left, Expression.Constant(null));
                }
                else
                {
                    // AndAlso short-circuits, so the empty-string comparison is only reached for
                    // values that are not null.
                    body = Expression.AndAlso(Expression.NotEqual(left, Expression.Constant(null)),
                                              Expression.NotEqual(left, Expression.Constant(string.Empty)));
                }

                break;
            case QueryBuilderRuleOperator.IsNull:

                if (convertedDataType != null)
                {
                    throw new ArgumentException("Invalid value: " + queryRule.Value + " used with IsNull Operator, only null type is allowed.");
                }

                // No type-specific branches: the property is compared directly with the untyped
                // null constant, and IsNotNull below is the same comparison with NotEqual.
                body = Expression.Equal(left, Expression.Constant(null));
                break;
            case QueryBuilderRuleOperator.IsNotNull:

                if (convertedDataType != null)
                {
                    throw new ArgumentException("Invalid value: " + queryRule.Value + " used with IsNotNull Operator, only null type is allowed.");
                }

                body = Expression.NotEqual(left, Expression.Constant(null));
                break;
            default:
                throw new ArgumentException($"Unsupported operator: {queryRule.Operator}");
        }

        // The lambda is bound to the caller's parameter, the same object used in left, so its body
        // can later be merged with other rules' bodies.
        var final_exp = Expression.Lambda<Func<TEntity, bool>>(body, parameter);

        return final_exp;
    }

    /// <summary>
    /// Merges two predicates by joining their bodies, not by invoking the lambdas, and reuses
    /// left's parameter for the result. This is valid because every body here was built against the
    /// same ParameterExpression; a body built over another parameter would be left unbound. A null
    /// side returns the other side unchanged, and two nulls return null.
    /// </summary>
    private static async Task<Expression<Func<TEntity, bool>>?> CombinePredicatesAsync<TEntity>(Expression<Func<TEntity, bool>>? left, Expression<Func<TEntity, bool>>? right, QueryBuilderRulesGroupCondition condition)
    {
        if (left == null)
        {
            return right;
        }

        if (right == null)
        {
            return left;
        }

        Expression combinedBody;
        switch (condition)
        {
            case QueryBuilderRulesGroupCondition.AND:
                // AndAlso and OrElse are the short-circuit && and || forms.
                combinedBody = Expression.AndAlso(left.Body, right.Body);
                break;
            case QueryBuilderRulesGroupCondition.OR:
                combinedBody = Expression.OrElse(left.Body, right.Body);
                break;
            default:
                // Any condition value other than AND or OR throws InvalidOperationException.
                throw new InvalidOperationException("Invalid condition type");
        }

        Expression<Func<TEntity, bool>> combinedExpression = Expression.Lambda<Func<TEntity, bool>>(combinedBody, left.Parameters[0]);

        return combinedExpression;
    }

    /// <summary>
    /// Parses the raw string for the requested value data type and reports the outcome as a tuple
    /// instead of throwing. On success the result is ValidationResult.Success, together with the
    /// CLR type and the parsed object. On failure the type and value are null and the
    /// ValidationResult holds the message. Exceptions during JSON parsing are caught within each
    /// case.
    /// </summary>
    public static async Task<(bool isValid, ValidationResult validationResult, Type convertedDataType, object convertedValue)> TryToConvertValueToDataTypeAsync(SupportedValueDataTypes supportedValueDataType, string value)
    {
        // Case-insensitive property matching is passed only to the TwoIntegers, category and
        // rule-attribute deserializations; the string and enum arrays use the serializer defaults.
        JsonSerializerOptions jsonSerializerOptions = new() { PropertyNameCaseInsensitive = true };
        switch (supportedValueDataType)
        {

            case SupportedValueDataTypes.String:

                // Both null and the empty string are rejected.
                if (string.IsNullOrEmpty(value))
                {
                    return (false, new ValidationResult("Value should not be null."), null, null);
                }

                return (true, ValidationResult.Success, typeof(string), value);
            case SupportedValueDataTypes.Integer:
                // With int.TryParse, "42" succeeds, while "4.2", "abc" or a number outside the
                // Int32 range such as "3000000000" fails, even when the target property is long.
                bool isInteger = int.TryParse(value, out int integerData);
                if (isInteger)
                {
                    return (true, ValidationResult.Success, typeof(int), integerData);
                }
                else
                {
                    return (false, new ValidationResult($"Value '{value}' is not a valid integer."), null, null);
                }
            case SupportedValueDataTypes.TwoIntegers:

                try
                {
                    // The JSON is read from the stream that Utils.ToMemoryStreamAsync returns. If
                    // the JSON is the literal null, the deserializer returns null and the next
                    // member access throws, which the catch turns into an invalid result.
                    var doc = await Utils.ToMemoryStreamAsync(value);
                    var twoIntegersData = await JsonSerializer.DeserializeAsync<TwoIntegers>(doc, jsonSerializerOptions);
                    if (twoIntegersData.Value1 == null)
                    {
                        return (false, new ValidationResult("First Value is null"), null, null);
                    }
                    if (twoIntegersData.Value2 == null)
                    {
                        return (false, new ValidationResult("Second Value is null"), null, null);

                    }

                    // Requires a strictly increasing pair: {1, 10} passes, while {5, 5} and {10,
                    // 1} fail.
                    if (twoIntegersData.Value1 >= twoIntegersData.Value2)
                    {
                        return (false, new ValidationResult($"First value '{twoIntegersData.Value1}' should be less than second value '{twoIntegersData.Value2}'"), null, null);

                    }
                    return (true, ValidationResult.Success, typeof(TwoIntegers), twoIntegersData);
                }
                catch (Exception ex)
                {
                    return (false, new ValidationResult($"Value '{value}' is not a valid TwoIntegers object, error: {ex.Message}"), null, null);
                }

            case SupportedValueDataTypes.StringsArray:

                try
                {
                    var doc = await Utils.ToMemoryStreamAsync(value);
                    // A JSON array with no elements is rejected below; a value that is not an
                    // array, or is null, ends up in the catch.
                    var stringsArray = await JsonSerializer.DeserializeAsync<string[]>(doc);
                    if (stringsArray.Length < 1)
                    {
                        return (false, new ValidationResult("Strings Array should have at least one element."), null, null);
                    }
                    return (true, ValidationResult.Success, typeof(string[]), stringsArray);
                }
                catch (Exception ex)
                {
                    return (false, new ValidationResult($"Value '{value}' is not a valid arrays of strings, error: {ex.Message}"), null, null);
                }

            case SupportedValueDataTypes.IdsRuleStatusesArray:

                try
                {
                    var doc = await Utils.ToMemoryStreamAsync(value);
                    var statusesArray = await JsonSerializer.DeserializeAsync<SignatureStatus[]>(doc);
                    if (statusesArray.Length < 1)
                    {
                        return (false, new ValidationResult("IDS Rules Statuses Array should have at least one element."), null, null);
                    }

                    // Enum.IsDefined rejects numbers that map to no named member, which the
                    // deserializer would otherwise accept as enum values.
                    foreach (var status in statusesArray)
                    {
                        if (!Enum.IsDefined(typeof(SignatureStatus), status))
                        {
                            return (false, new ValidationResult($"Value '{status}' is not a valid SignatureStatus enum value."), null, null);
                        }
                    }

                    return (true, ValidationResult.Success, typeof(SignatureStatus[]), statusesArray);
                }
                catch (Exception ex)
                {
                    return (false, new ValidationResult($"Value '{value}' is not a valid SignatureStatus array, error: {ex.Message}"), null, null);
                }

            case SupportedValueDataTypes.IdsRuleCategoriesArray:

                try
                {
                    var doc = await Utils.ToMemoryStreamAsync(value);

                    // The DTOs are returned unchanged; BuildLeafRuleExpressionAsync maps them to
                    // Category before it builds the expression.
                    var categoryArray = await JsonSerializer.DeserializeAsync<BrameRix.Dtos.IDSRuleDtos.CategoryInputDto[]>(doc, jsonSerializerOptions);
                    if (categoryArray.Length < 1)
                    {
                        return (false, new ValidationResult("Categories Array should have at least one element."), null, null);
                    }
                    return (true, ValidationResult.Success, typeof(BrameRix.Dtos.IDSRuleDtos.CategoryInputDto[]), categoryArray);
                }
                catch (Exception ex)
                {
                    return (false, new ValidationResult($"Value '{value}' is not a valid Categories array, error: {ex.Message}"), null, null);
                }

            case SupportedValueDataTypes.IdsRuleAttributeArray:

                try
                {
                    var doc = await Utils.ToMemoryStreamAsync(value);

                    // Each deserialized attribute later becomes one Any condition in the In and
                    // NotIn operators.
                    var ruleAttributeArray = await JsonSerializer.DeserializeAsync<RuleAttribute[]>(doc, jsonSerializerOptions);
                    if (ruleAttributeArray.Length < 1)
                    {
                        return (false, new ValidationResult("Rule Attributes Array should have at least one element."), null, null);
                    }
                    return (true, ValidationResult.Success, typeof(RuleAttribute[]), ruleAttributeArray);
                }
                catch (Exception ex)
                {
                    return (false, new ValidationResult($"Value '{value}' is not a valid Rule Attribute, error: {ex.Message}"), null, null);
                }
            case SupportedValueDataTypes.IndicatorTypeArray:

                try
                {
                    var doc = await Utils.ToMemoryStreamAsync(value);
                    var IndicatorTypeArray = await JsonSerializer.DeserializeAsync<IndicatorType[]>(doc);
                    if (IndicatorTypeArray.Length < 1)
                    {
                        return (false, new ValidationResult("Indicator Type Array should have at least one element."), null, null);
                    }
                    foreach (var indicatorType in IndicatorTypeArray)
                    {
                        // Same check for numbers that map to no named member as in the status
                        // array.
                        if (!Enum.IsDefined(typeof(IndicatorType), indicatorType))
                        {
                            return (false, new ValidationResult($"Value '{indicatorType}' is not a valid IndicatorType enum value."), null, null);
                        }
                    }

                    return (true, ValidationResult.Success, typeof(IndicatorType[]), IndicatorTypeArray);
                }
                catch (Exception ex)
                {
                    return (false, new ValidationResult($"Value '{value}' is not a valid Indicator Type, error: {ex.Message}"), null, null);
                }

            case SupportedValueDataTypes.IndicatorStatusArray:

                try
                {
                    var doc = await Utils.ToMemoryStreamAsync(value);
                    var IndicatorStatusArray = await JsonSerializer.DeserializeAsync<IndicatorStatus[]>(doc);
                    if (IndicatorStatusArray.Length < 1)
                    {
                        return (false, new ValidationResult("Indicator Status Array should have at least one element."), null, null);
                    }
                    foreach (var indicatorStatus in IndicatorStatusArray)
                    {
                        // Same check for numbers that map to no named member as in the status
                        // array.
                        if (!Enum.IsDefined(typeof(IndicatorStatus), indicatorStatus))
                        {
                            return (false, new ValidationResult($"Value '{indicatorStatus}' is not a valid IndicatorStatus enum value."), null, null);
                        }
                    }

                    return (true, ValidationResult.Success, typeof(IndicatorStatus[]), IndicatorStatusArray);
                }
                catch (Exception ex)
                {
                    return (false, new ValidationResult($"Value '{value}' is not a valid Indicator Status, error: {ex.Message}"), null, null);
                }

            case SupportedValueDataTypes.NotSet:

                // NotSet accepts only a null value; an empty string is still not null and is
                // rejected.
                if (value != null)
                {
                    return (false, new ValidationResult("value should be null"), null, null);
                }

                // A null type is what the IsEmpty, IsNotEmpty, IsNull and IsNotNull cases check
                // for.
                return (true, ValidationResult.Success, null, null);

            default:
                // Reached only for a SupportedValueDataTypes value not handled above, and unlike
                // the other failures it throws instead of returning a tuple.
                throw new ArgumentException($"Unsupported value data type: {supportedValueDataType}, if you see this error, please report it to support@vendor.example");
        }
    }
}
