/*
 * Nests an internal rule-registration status enum inside the partial cluster service.
 */
namespace BrameRix.Services.ClusterService
{
    public partial class ClusterService : IClusterService
    {
        /// <summary>
        /// Explicit values rise with severity.
        /// </summary>
        internal enum RulesRegistrationOverallStatus
        {
            Ok = 0,
            OkWithWarnings = 1,
            Failed = 2
        }
    }
}
