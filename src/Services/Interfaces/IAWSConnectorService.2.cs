/*
 * Declares management of stored AWS credentials and AWS exports and the listing of regions.
 * Exports can be run one at a time by id or all together through RunAwsConnectorExportsAsync.
 */
using BrameRix.Dtos.SettingsDto;
using BrameRix.Infrastructure.ResponseHandler;

namespace BrameRix.Services.Interfaces;

public interface IAWSConnectorService
{
	Task<ServiceResponse<ICollection<AWSCredentialOutputDto>>> GetAWSCredentialsAsync();

	Task<ServiceResponse<bool>> AddAwsCredentialAsync(AddAWSCredentialInputDto input);

	Task<ServiceResponse<bool>> DeleteAwsCredentialAsync(long id);

	Task<ServiceResponse<bool>> UpdateAwsCredentialAsync(long id,
		UpdateAWSCredentialInputDto input);

	Task<ServiceResponse<ICollection<AWSRegionOutputDto>>> GetAWSRegionsAsync();

	Task<ServiceResponse<ICollection<AWSExportOutputDto>>> GetAWSExportsAsync();

	Task<ServiceResponse<bool>> AddAwsExportAsync(AddAWSExportInputDto input);

	/// <summary>
	/// Export update reuses AddAWSExportInputDto, whereas credential update has its own
	/// UpdateAWSCredentialInputDto.
	/// </summary>
	Task<ServiceResponse<bool>> UpdateAwsExportAsync(long id, AddAWSExportInputDto input);

	Task<ServiceResponse<bool>> DeleteAwsExportAsync(long id);

	Task<ServiceResponse<bool>> RunAwsExportAsync(long id);

	Task<ServiceResponse<bool>> RunAwsConnectorExportsAsync();
}
