/*
 * Declares GUID creation, either fresh or derived from a seed string, with the seeded form
 * returned as text.
 */
namespace BrameRix.Services.Interfaces;

public interface IGuidGenerator
{
	Guid NewGuid();

	string GenerateGuidFromSeed(string seed);
}
