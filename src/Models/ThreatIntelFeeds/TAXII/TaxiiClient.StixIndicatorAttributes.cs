/*
 * Flattens one STIX 2.0 or 2.1 indicator object into a list of named attributes, each tagged as a
 * string, date or URL value. Both DTO types are read through one dynamic variable, so the same
 * property names serve both versions. Fields specific to 2.1 are read only when the generic type
 * is the 2.1 DTO. Blank scalar fields are left out, and repeated items (kill chain phases, labels,
 * external references) get numbered names.
 */
using BrameRix.Models.ThreatIntelFeeds.TAXII.v20.Dtos;
using BrameRix.Models.ThreatIntelFeeds.TAXII.v21.Dtos;
using Microsoft.Extensions.Logging;

namespace BrameRix.Models.ThreatIntelFeeds.TAXII;

public abstract partial class TaxiiClient
{
    /// <summary>
    /// The exact generic type is compared, so a base type or interface falls to the unknown branch
    /// even when the runtime object is an SDO; that branch returns a fixed-size empty array, so
    /// calling Add on it throws NotSupportedException.
    /// </summary>
    public virtual ICollection<IndicatorAttribute> GetStixIndicatorAttributes<T>(T indicatorRecrod)
    {
        // Dynamic binding lets one body read same-named properties of either DTO; each member
        // lookup resolves at run time, so a misspelled or absent member throws instead of failing
        // to compile.
        dynamic? indicator;

        if (typeof(T) == typeof(Stix20IndicatorSDO))
        {
            indicator = indicatorRecrod as Stix20IndicatorSDO;
        }
        else if (typeof(T) == typeof(Stix21IndicatorSDO))
        {
            indicator = indicatorRecrod as Stix21IndicatorSDO;
        }
        else
        {
            _logger.LogError("Unknown STIX indicator type: {Type}", typeof(T));
            return Array.Empty<IndicatorAttribute>();
        }

        List<IndicatorAttribute> attributes = new();

        // Reached when the argument itself is null; unlike the unknown-type branch, this returns
        // an empty but growable list.
        if (indicator == null)
        {
            return attributes;
        }

        if (!string.IsNullOrWhiteSpace(indicator.Name))
        {
            attributes.Add(new IndicatorAttribute()
            {
                Type = IndicatorAttributeType.String,
                Name = "STIX: name",
                Value = indicator.Name.ToString()
            });
        }

        if (!string.IsNullOrWhiteSpace(indicator.Description))
        {
            attributes.Add(new IndicatorAttribute()
            {
                Type = IndicatorAttributeType.String,
                Name = "STIX: description",
                Value = indicator.Description.ToString()
            });
        }

        // Gating on the 2.1 type means these dynamic lookups are made only against the 2.1 object;
        // for example ["malicious-activity","anonymization"] becomes
        // "malicious-activity,anonymization", with no space after the comma.
        if (typeof(T) == typeof(Stix21IndicatorSDO))
        {
            if (indicator.IndicatorTypes != null && indicator.IndicatorTypes.Count > 0)
            {
                attributes.Add(new IndicatorAttribute()
                {
                    Type = IndicatorAttributeType.String,
                    Name = "STIX: indicator types",
                    Value = string.Join(",", indicator.IndicatorTypes)
                });
            }
        }

        // Timestamps are stored as their raw string text and only tagged Date; nothing here parses
        // or checks the format.
        if (!string.IsNullOrWhiteSpace(indicator.ValidFrom))
        {
            attributes.Add(new IndicatorAttribute()
            {
                Type = IndicatorAttributeType.Date,
                Name = "STIX: valid from",
                Value = indicator.ValidFrom.ToString()
            });
        }

        if (!string.IsNullOrWhiteSpace(indicator.ValidUntil))
        {
            attributes.Add(new IndicatorAttribute()
            {
                Type = IndicatorAttributeType.Date,
                Name = "STIX: valid until",
                Value = indicator.ValidUntil.ToString()
            });
        }

        if (indicator.KillChainPhases != null)
        {
            // The counter advances only for phases that have a name, so numbering has no gaps:
            // phases [A, unnamed, B] produce "#1" = A and "#2" = B.
            int i = 1;
            foreach (var phase in indicator.KillChainPhases)
            {
                if (phase.PhaseName != null)
                {
                    attributes.Add(new IndicatorAttribute()
                    {
                        Type = IndicatorAttributeType.String,
                        Name = $"STIX: kill chain phase #{i}",
                        Value = phase.PhaseName
                    });
                    i++;
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(indicator.Pattern))
        {
            attributes.Add(new IndicatorAttribute()
            {
                Type = IndicatorAttributeType.String,
                Name = "STIX: pattern",
                Value = indicator.Pattern.ToString()
            });
        }

        // Pattern type and pattern version are emitted only for the 2.1 type, directly after the
        // pattern, keeping related fields adjacent in the output.
        if (typeof(T) == typeof(Stix21IndicatorSDO))
        {
            if (!string.IsNullOrWhiteSpace(indicator.PatternType))
            {
                attributes.Add(new IndicatorAttribute()
                {
                    Type = IndicatorAttributeType.String,
                    Name = "STIX: pattern type",
                    Value = indicator.PatternType.ToString()
                });
            }
        }

        if (typeof(T) == typeof(Stix21IndicatorSDO))
        {
            if (!string.IsNullOrWhiteSpace(indicator.PatternVersion))
            {
                attributes.Add(new IndicatorAttribute()
                {
                    Type = IndicatorAttributeType.String,
                    Name = "STIX: pattern version",
                    Value = indicator.PatternVersion.ToString()
                });
            }
        }

        if (!string.IsNullOrWhiteSpace(indicator.Id))
        {
            attributes.Add(new IndicatorAttribute()
            {
                Type = IndicatorAttributeType.String,
                Name = "STIX: Id",
                Value = indicator.Id.ToString()
            });
        }

        if (!string.IsNullOrWhiteSpace(indicator.Created))
        {
            attributes.Add(new IndicatorAttribute()
            {
                Type = IndicatorAttributeType.Date,
                Name = "STIX: created",
                Value = indicator.Created.ToString()
            });
        }

        if (!string.IsNullOrWhiteSpace(indicator.Modified))
        {
            attributes.Add(new IndicatorAttribute()
            {
                Type = IndicatorAttributeType.Date,
                Name = "STIX: modified",
                Value = indicator.Modified.ToString()
            });
        }

        if (indicator.Labels != null)
        {
            // Unlike phases and references, every label gets a number with no filtering, so empty
            // labels still appear.
            int i = 1;
            foreach (var label in indicator.Labels)
            {
                attributes.Add(new IndicatorAttribute()
                {
                    Type = IndicatorAttributeType.String,
                    Name = $"STIX: label #{i}",
                    Value = label.ToString()
                });
                i++;
            }
        }

        // Only references with a Url are kept, tagged URL, and skipped entries do not use up a
        // number, as with kill chain phases.
        if (indicator.ExternalReferences != null)
        {
            int i = 1;
            foreach (var extRef in indicator.ExternalReferences)
            {
                if (extRef.Url != null)
                {
                    attributes.Add(new IndicatorAttribute()
                    {
                        Type = IndicatorAttributeType.URL,
                        Name = $"STIX: external reference #{i}",
                        Value = extRef.Url
                    });
                    i++;
                }
            }
        }

        // List order follows the order of the checks above, from name through external references,
        // so consumers that rely on position see the same sequence for both STIX versions.
        return attributes;
    }
}
