using System.Collections.Concurrent;

namespace MelnoVel.Core.Infrastructure;

public sealed record ModuleStatus(string Name, ModuleState State, string Detail);

/// <summary>
/// Every module reports its health here (Ready / Limited / Impossible).
/// NEVER reduces to a single global green light — capture can be vivid while
/// the Python worker is impossible, and the coach decides what it can do.
/// </summary>
public sealed class ModuleRegistry
{
    private readonly ConcurrentDictionary<string, ModuleStatus> _modules = new();

    public event Action<ModuleStatus>? Changed;

    public void Set(string name, ModuleState state, string detail)
    {
        var status = new ModuleStatus(name, state, detail);
        // The last Set for a name wins. Names are compared ordinally, so casing creates separate
        // entries.
        _modules[name] = status;
        // Raised on every Set, even when the state is unchanged.
        Changed?.Invoke(status);
    }

    public IReadOnlyList<ModuleStatus> All =>
        _modules.Values.OrderBy(m => m.Name).ToList();
}
