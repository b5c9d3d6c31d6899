/*
 * Defines a game provider with an id and a name that reports its capabilities asynchronously, with
 * cancellation support.
 */
namespace EvmeTro.Core;

public interface IGameProvider
{
    string Id { get; }
    string Name { get; }
    Task<IReadOnlyList<Capability>> InspectAsync(CancellationToken cancellationToken);
}
