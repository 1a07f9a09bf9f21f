/*
 * Validates a collection of AWS connector rule variables: each entry must be non-null and have a
 * non-blank name and at least one non-blank comma-separated value. Variables of type IP_SET must
 * list IPv4 addresses with an optional CIDR suffix, and PORT variables must list port numbers.
 * Checking stops at the first problem and returns its message. Null input passes and any value
 * that is not such a collection fails.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

using BrameRix.Models;

namespace BrameRix.Security.Validation
{
    public class isValidAWSRuleVariableArrayAttribute : ValidationAttribute
    {
        public isValidAWSRuleVariableArrayAttribute() { }

        protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
        {
            if (value == null) return ValidationResult.Success;

            if (value is ICollection<AwsConnectorIdsRuleVariable>)
            {
                ICollection<AwsConnectorIdsRuleVariable> RuleVariables = (ICollection<AwsConnectorIdsRuleVariable>)value;

                // Checked up front so the loop below can read members of every entry.
                if (RuleVariables.Any(x => x == null)) return new("One of the rule variables sent is null.");

                foreach (AwsConnectorIdsRuleVariable ruleVar in RuleVariables)
                {
                    if (ruleVar.Name == null || ruleVar.Name.Trim() == "")
                        return new("Rule variable name can not be empty.");

                    List<string> Values = ruleVar.Value.Trim().Split(",").Select(v => v.Trim()).ToList();

                    // Rejects values made only of blanks and commas, such as " , ", where every
                    // piece trims to empty; a single empty piece among others still reaches the
                    // type checks below.
                    if (Values.Count == 0 || Values.All(v => v == ""))
                        return new("Rule variable values for variable: " + ruleVar.Name + " are invalid.");

                    if (ruleVar.Type == AwsConnectorIdsRuleVariableType.IP_SET)
                    {
                        string IPv4WithOptionalCIDR = @"^((25[0-5]|2[0-4][0-9]|[01]?[0-9]{1,2})\.){3}(25[0-5]|2[0-4][0-9]|[01]?[0-9]{1,2})(\/([0-9]|[1-2][0-9]|3[0-2]))?$";
                        try
                        {
                            if (!Values.All(v => Regex.IsMatch(v, IPv4WithOptionalCIDR)))
                            {
                                return new("Rule variable values for variable: " + ruleVar.Name + " are invalid, IP Set variables values should be valid IPv4 or IPv6 addresses.");
                            }
                        }
                        catch (Exception ex)
                        {
                            return new("Rule variable values for variable: " + ruleVar.Name + " are invalid, IP Set variables values should be valid IPv4 or IPv6 addresses, error: " + ex.Message);
                        }
                    }
                    // A separate if, not else; types other than IP_SET and PORT get only the name
                    // and value checks.
                    if (ruleVar.Type == AwsConnectorIdsRuleVariableType.PORT)
                    {
                        // Accepts 1 to 65535 without leading zeros: "443" and "65535" pass, while
                        // "0", "080" and "65536" fail.
                        string PortRegex = @"^([1-9][0-9]{0,3}|[1-5][0-9]{4}|6[0-4][0-9]{3}|65[0-4][0-9]{2}|655[0-2][0-9]|6553[0-5])$";
                        try
                        {
                            if (!Values.All(v => Regex.IsMatch(v, PortRegex)))
                            {
                                return new("Rule variable values for variable: " + ruleVar.Name + " are invalid, Port Set variables values should be valid port numbers.");
                            }
                        }
                        catch (Exception ex)
                        {
                            return new("Rule variable values for variable: " + ruleVar.Name + " are invalid, Port Set variables values should be valid port numbers, error: " + ex.Message);
                        }
                    }
                }

            }
            else
                return new("invalid type sent, field should be an array type.");

            return ValidationResult.Success;
        }
    }
}
