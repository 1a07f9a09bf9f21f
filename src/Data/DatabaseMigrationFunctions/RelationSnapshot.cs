/*
 * One rule deployment row read during the 3.0.0 step's template consolidation.
 */
namespace BrameRix.Data.DatabaseMigrationFunctions
{
    public sealed record RelationSnapshot(long Id);
}
