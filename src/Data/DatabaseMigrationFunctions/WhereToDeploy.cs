/*
 * Lists three deployment scopes: all clusters, only selected ones, or all but selected.
 */
namespace BrameRix.Data.DatabaseMigrationFunctions
{
    public enum WhereToDeploy
    {
        AllClusters,
        SelectedClusters,
        AllButSelectedClusters
    }

}
