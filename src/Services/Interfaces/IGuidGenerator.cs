/*
 * Supplies random GUIDs and a string derived from a seed, behind a replaceable interface.
 */
namespace BrameRix.Services.Interfaces;

public interface IGuidGenerator
{
    Guid NewGuid();
    string GenerateGuidFromSeed(string seed);
}
