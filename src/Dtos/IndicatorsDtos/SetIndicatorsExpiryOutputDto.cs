/*
 * Result type of setting the indicators' expiry. The service answers with the status alone, so it
 * carries no members.
 */
namespace BrameRix.Dtos.IndicatorsDtos;

public class SetIndicatorsExpiryOutputDto
{
}
