/*
 * Converts host service instances from the model to an output DTO, from the model to an input DTO,
 * and from the input DTO back to the model. The output mapping carries status, rule counts,
 * metrics and timestamps. The input mapping and its reverse keep only identity, descriptive and
 * target-software fields, plus an interface list rebuilt item by item as Name and IsMonitored
 * pairs. On the way back, the target software name passes through SupportedSoftware.Normalize.
 */
using BrameRix.Dtos.HostDtos;
using BrameRix.Models;

namespace BrameRix.Infrastructure.Extensions.DtoMapping;

public static class HostServiceInstanceMappingExtensions
{
   /// <summary>
   /// Interfaces and Metrics are assigned as they are, while ToInputDto rebuilds each interface
   /// into a new object.
   /// </summary>
   public static HostServiceInstanceOutputDto ToDto(this HostServiceInstance serviceInstance)
   {
       return new HostServiceInstanceOutputDto
       {
           Id = serviceInstance.Id,
           Name = serviceInstance.Name,
           Description = serviceInstance.Description,
           TargetSoftwareName = serviceInstance.TargetSoftwareName,
           TargetSoftwareType = serviceInstance.TargetSoftwareType,
           Interfaces = serviceInstance.Interfaces,
           LoadedRules = serviceInstance.LoadedRules,
           FailedRules = serviceInstance.FailedRules,
           LastRulesUpdate = serviceInstance.LastRulesUpdate,
           LastIndicatorsUpdate = serviceInstance.LastIndicatorsUpdate,
           ActualServiceStatus = serviceInstance.ActualServiceStatus,
           ConfiguredServiceStatus = serviceInstance.ConfiguredServiceStatus,
           Uptime = serviceInstance.Uptime,
           Metrics = serviceInstance.Metrics,
           CreatedAt = serviceInstance.CreatedAt,
           UpdatedAt = serviceInstance.UpdatedAt
           
       };
   }
   
   public static ICollection<HostServiceInstanceOutputDto> ToDto(this IEnumerable<HostServiceInstance> serviceInstances)
   {
       return serviceInstances.Select(s => s.ToDto()).ToList();
   }
   
   /// <summary>
   /// Status, rule counts, metrics and timestamps are not carried, so ToEntity on this DTO leaves
   /// them unset; Interfaces must not be null, because Select is called on it.
   /// </summary>
   public static HostServiceInstanceInputDto ToInputDto(this HostServiceInstance serviceInstance)
   {
       return new HostServiceInstanceInputDto
       {
           Id = serviceInstance.Id,
           Name = serviceInstance.Name,
           Description = serviceInstance.Description,
           TargetSoftwareName = serviceInstance.TargetSoftwareName,
           TargetSoftwareType = serviceInstance.TargetSoftwareType,
           Interfaces = serviceInstance.Interfaces.Select(i => new HostInterfaceInputDto
           {
               Name = i.Name,
               IsMonitored = i.IsMonitored
           }).ToList()
       };
   }
   
   public static ICollection<HostServiceInstanceInputDto> ToInputDto(this IEnumerable<HostServiceInstance> serviceInstances)
   {
       return serviceInstances.Select(s => s.ToInputDto()).ToList();
   }
   
   // Convert from input DTO to model
   public static HostServiceInstance ToEntity(this HostServiceInstanceInputDto serviceInstanceDto)
   {
       // TargetSoftwareName becomes Normalize's result when that is non-null; when Normalize
       // returns null, the name is kept exactly as sent.
       return new HostServiceInstance
       {
           Id = serviceInstanceDto.Id,
           Name = serviceInstanceDto.Name,
           Description = serviceInstanceDto.Description,
           TargetSoftwareName = Helpers.SupportedSoftware.Normalize(serviceInstanceDto.TargetSoftwareName) ?? serviceInstanceDto.TargetSoftwareName,
           TargetSoftwareType = serviceInstanceDto.TargetSoftwareType,
           Interfaces = serviceInstanceDto.Interfaces.Select(i => new HostInterface
           {
               Name = i.Name,
               IsMonitored = i.IsMonitored
           }).ToList(),
       };
   }
   
   /// <summary>
   /// Applies ToEntity to each DTO and returns the new models as a list.
   /// </summary>
   public static ICollection<HostServiceInstance> ToEntity(this IEnumerable<HostServiceInstanceInputDto> serviceInstancesDto)
   {
       return serviceInstancesDto.Select(s => s.ToEntity()).ToList();
   }
}
