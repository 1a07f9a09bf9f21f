/*
 * The states a rule deployment row is in, by the names its State column stores.
 */
namespace BrameRix.Data.DatabaseMigrationFunctions
{
    public enum RuleDeploymentsState
    {
        NotDeployed,
        Deploying,
        Deployed,
        Failed,
        SelectedToMigrate
    }
}
