/*
 * Options type that HostService takes, as IOptions<GeneratedIndicatorsOptions>, for the indicator
 * files it generates for the hosts. The service reads none of its members, so it carries none; the
 * container's options system supplies the instance without any configuration.
 */
namespace BrameRix.Infrastructure.GeneratedFileCaching;

public class GeneratedIndicatorsOptions
{
}
