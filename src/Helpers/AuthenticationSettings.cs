/*
 * How a log shipper authenticates to its output; stored as the JSON text of a configuration
 * attribute, which ToString gives.
 */
using System.Text.Json;

namespace BrameRix.Helpers;

public class AuthenticationSettings
{
    public AuthenticationType AuthenticationType { get; set; } = AuthenticationType.NoAuthentication;

    public override string ToString()
    {
        return JsonSerializer.Serialize(this);
    }
}
