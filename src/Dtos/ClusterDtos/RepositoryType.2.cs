/*
 * Names three package repository kinds, stored as values 1 to 3.
 */
namespace BrameRix.Dtos.ClusterDtos
{
    public enum RepositoryType
    {
        BuiltIn = 1,
        UserCustom = 2,
        OSDefault = 3
    }
}
