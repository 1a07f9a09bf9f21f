/*
 * Defines the async, bool-returning signature that migration steps share, plus a three-way choice
 * of which clusters to target.
 */
namespace BrameRix.Data.DatabaseMigrationFunctions
{
    public delegate Task<bool> MigrationFunction(
        BrameRixContext dbContext, 
        IServiceProvider serviceProvider,
        ILogger logger
    );

    public enum WhereToDeploy
    {
        AllClusters, SelectedClusters, AllButSelectedClusters
    }

}
