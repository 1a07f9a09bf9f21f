/*
 * Four repository kinds, numbered from one; a default zero matches none.
 */
namespace BrameRix.Dtos.ClusterDtos
{
    public enum RepositoryType
    {
        BuiltIn = 1,
        UserCustom = 2,
        OSDefault = 3,
        PreInstalled = 4,
    }
}
