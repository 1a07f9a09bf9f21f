/*
 * Checks that the configured AWS credentials work by asking the security token service who the
 * caller is, and turns each known failure into a failed ServiceResponse with a readable message.
 * It also turns the configured rule variables into the IP set and port set dictionaries that the
 * rule group export puts on its create and update requests. Both converters work the same way:
 * they keep variables of one type, split each value on commas, trim each part and key the result
 * by the variable name.
 */
using Amazon;
using Amazon.NetworkFirewall.Model;
using BrameRix.Dtos.SettingsDto;
using BrameRix.Services.Interfaces;
using Amazon.SecurityToken;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Infrastructure.Extensions;


namespace BrameRix.Services
{
    public partial class AWSConnectorService : IAWSConnectorService
    {

        public async Task<ServiceResponse<bool>> CheckAWSCredentialsAsync()
        {
            _logger.LogDebug("Running CheckAWSCredentialsAsync");
            try
            {
                // Built without arguments, the client takes its credentials and region from the
                // SDK's default resolution, so this checks whatever the process is configured
                // with.
                var stsClient = new AmazonSecurityTokenServiceClient();
                // A returned identity means the credentials were accepted; every rejection arrives
                // as an exception handled below rather than as a null response.
                var response = await stsClient.GetCallerIdentityAsync(new Amazon.SecurityToken.Model.GetCallerIdentityRequest());
                if (response is not null)
                {
                    _logger.LogDebug("Exiting CheckAWSCredentialsAsync successfully");
                    return new ServiceResponse<bool>(true, ResponseStatus.Ok, "Verified AWS Credentials Successfully", true);
                }
                else
                {
                    _logger.LogError($"Error validating AWS credentials: UserId is empty");
                    return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Error validating AWS credentials: UserId is empty", false);
                }
            }
            catch (Amazon.SecurityToken.Model.ExpiredTokenException ex)
            {
                _logger.LogError(ex, "Error validating AWS credentials: {Message}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Error validating AWS credentials: Token Expired, check AWS credentials configurations are correct", false);
            }
            catch (Amazon.SecurityToken.AmazonSecurityTokenServiceException ex) when (ex.ErrorCode == "InvalidClientTokenId")
            {
                // Only the InvalidClientTokenId error code reaches this handler; other security
                // token service errors fall through to the general handler at the end.
                _logger.LogError(ex, "Error validating AWS credentials: {Message}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Error validating AWS credentials: Invalid ClientToken Id, check AWS credentials configurations are correct", false);
            }
            catch (Amazon.SecurityToken.Model.RegionDisabledException ex)
            {
                _logger.LogError(ex, "Error validating AWS credentials: {Message}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Error validating AWS credentials: Region configured is disabled in your AWS account, check region setting", false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error validating AWS credentials: {Message}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Error validating AWS credentials, check AWS credentials and other settings are correct", false);
            }
        }

        public async Task<Dictionary<string, IPSet>?> GetIPSetsRuleVariables(ICollection<AwsConnectorIdsRuleVariable>? rulesVariables)
        {
            _logger.LogTraceIfDebugBuild("Running GetIPSetsRuleVariables");

            try
            {
                // The dictionary is created before the null check, so a null collection gives an
                // empty dictionary, and null is returned only when an exception is caught.
                var ruleVariableDict = new Dictionary<string, IPSet>();

                if (rulesVariables is null)
                {
                    return ruleVariableDict;
                }

                var ipSetVariables = rulesVariables.Where(v => v.Type == AwsConnectorIdsRuleVariableType.IP_SET).ToList();

                foreach (var v in ipSetVariables)
                {
                    var name = v.Name;
                    var definition = v.Value.Split(",").Select(v => v.Trim()).ToList();
                    // Dictionary.Add throws on a repeated name, so two IP_SET variables with the
                    // same name make the method return null instead of a partial set.
                    ruleVariableDict.Add(name, new IPSet { Definition = definition });
                }

                _logger.LogTraceIfDebugBuild("Exiting GetIPSetsRuleVariables successfully");
                return ruleVariableDict;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in GetIPSetsRuleVariables, {ErrorMessage}", ex.Message);
                // When the export passes this null on, its request carries no IP sets.
                return null;
            }
        }

        public async Task<Dictionary<string, PortSet>?> GetPortSetsRuleVariables(ICollection<AwsConnectorIdsRuleVariable>? rulesVariables)
        {
            _logger.LogTraceIfDebugBuild("Running GetPortSetsRuleVariables");

            try
            {
                var ruleVariableDict = new Dictionary<string, PortSet>();

                if (rulesVariables is null)
                {
                    return ruleVariableDict;
                }

                // Only PORT variables are kept, so a value of "80, 443" becomes the entries "80"
                // and "443".
                var ipSetVariables = rulesVariables.Where(v => v.Type == AwsConnectorIdsRuleVariableType.PORT).ToList();

                foreach (var v in ipSetVariables)
                {
                    var name = v.Name;
                    var definition = v.Value.Split(",").Select(v => v.Trim()).ToList();
                    // As with IP sets, a repeated port variable name throws, and the method then
                    // returns null.
                    ruleVariableDict.Add(name, new PortSet { Definition = definition });
                }

                _logger.LogTraceIfDebugBuild("Exiting GetPortSetsRuleVariables successfully");
                return ruleVariableDict;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in GetPortSetsRuleVariables, {ErrorMessage}", ex.Message);
                return null;
            }
        }
    }
}
