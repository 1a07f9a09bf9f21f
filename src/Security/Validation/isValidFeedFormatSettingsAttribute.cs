/*
 * Validates feed format settings in a fixed order and returns the first failure. The format must
 * be a defined enum value. For GenericCSV the column mapping method must be defined and the
 * indicator column identifier non-blank, and when mapping by index that identifier must parse as
 * an int of zero or more. GenericJSON needs a non-blank JSONPath expression. Null passes and a
 * value of another type fails.
 */
using System.ComponentModel.DataAnnotations;

using BrameRix.Models;

namespace BrameRix.Security.Validation
{
    public class isValidFeedFormatSettingsAttribute : ValidationAttribute
    {
        public isValidFeedFormatSettingsAttribute()
        {

        }

        protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
        {
            if (value != null)
            {
                if (value is FeedFormatSettings)
                {
                    FeedFormatSettings FeedFormat = (FeedFormatSettings)value;

                    if (!Enum.IsDefined(FeedFormat.Format.GetType(), FeedFormat.Format))
                    {
                        return new ValidationResult($"Provided Feed format is invalid: {FeedFormat.Format}.");
                    }

                    // The mapping method matters only for CSV, so an undefined value is ignored
                    // for other formats.
                    if (FeedFormat.Format == FeedFormatSettings.FeedFormat.GenericCSV && !Enum.IsDefined(FeedFormat.MapIocColumnBy.GetType(), FeedFormat.MapIocColumnBy))
                    {
                        return new ValidationResult($"Provided Indicator Column mapping method is invalid: {FeedFormat.MapIocColumnBy}.");
                    }

                    if (FeedFormat.Format == FeedFormatSettings.FeedFormat.GenericCSV)
                    {
                        if (FeedFormat.IocColumnIdentifier == null || string.IsNullOrWhiteSpace(FeedFormat.IocColumnIdentifier))
                        {
                            return new ValidationResult($"Provided Indicator Column Name/Index is empty.");
                        }
                    }

                    // Reached only after the blank check above, so int.Parse never sees an empty
                    // identifier here.
                    if (FeedFormat.Format == FeedFormatSettings.FeedFormat.GenericCSV && FeedFormat.MapIocColumnBy == FeedFormatSettings.IocColumnMappingMethod.ByColumnIndex)
                    {
                        int ColumnIndex = -1;
                        // Any parse failure, whether from text like "abc" or an overflow like
                        // "99999999999", returns the invalid-index message; "2" gives index 2 and
                        // passes.
                        try
                        {
                            ColumnIndex = int.Parse(FeedFormat.IocColumnIdentifier);
                        }
                        catch
                        {
                            return new ValidationResult($"Provided column index is invalid: {FeedFormat.IocColumnIdentifier}, please provide a numeric index value >= 0.");
                        }
                        // Catches negative numbers that parse cleanly, such as "-1".
                        if (ColumnIndex < 0)
                        {
                            return new ValidationResult($"Provided column index is invalid: {FeedFormat.IocColumnIdentifier}, please provide a numeric index value bigger or equal to zero.");
                        }
                    }

                    if (FeedFormat.Format == FeedFormatSettings.FeedFormat.GenericJSON)
                    {
                        if (FeedFormat.IocJsonPath == null || string.IsNullOrWhiteSpace(FeedFormat.IocJsonPath))
                        {
                            return new ValidationResult($"Provided Indicator JSONPath Expression is empty.");
                        }
                    }

                }
                else
                {
                    return new ValidationResult("Provided Feed Format settings are invalid.");
                }
            }

            return ValidationResult.Success;
        }
    }
}
