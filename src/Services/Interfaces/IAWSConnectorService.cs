/*
 * Declares AWS connector settings: create, read, update and delete for stored credentials and for
 * export definitions, a region listing, and running exports either one by id or all at once.
 * UpdateAwsExportAsync reuses the add input DTO, so an update carries the full export definition.
 */
using BrameRix.Dtos.SettingsDto;
using BrameRix.Infrastructure.ResponseHandler;

namespace BrameRix.Services.Interfaces;

public interface IAWSConnectorService
{
    Task<ServiceResponse<ICollection<AWSCredentialOutputDto>>> GetAWSCredentialsAsync();
    Task<ServiceResponse<bool>> AddAwsCredentialAsync(AddAWSCredentialInputDto input);
    Task<ServiceResponse<bool>> DeleteAwsCredentialAsync(long id);
    Task<ServiceResponse<bool>> UpdateAwsCredentialAsync(long id, UpdateAWSCredentialInputDto input);
    Task<ServiceResponse<ICollection<AWSRegionOutputDto>>> GetAWSRegionsAsync();
    Task<ServiceResponse<ICollection<AWSExportOutputDto>>> GetAWSExportsAsync();
    Task<ServiceResponse<bool>> AddAwsExportAsync(AddAWSExportInputDto input);
    Task<ServiceResponse<bool>> UpdateAwsExportAsync(long id, AddAWSExportInputDto input);
    Task<ServiceResponse<bool>> DeleteAwsExportAsync(long id);
    Task<ServiceResponse<bool>> RunAwsExportAsync(long id);
    Task<ServiceResponse<bool>> RunAwsConnectorExportsAsync();
}
