using MelnoVel.Core.Data;
using MelnoVel.Core.Permissions;

namespace MelnoVel.Core.Ipc;

/// <summary>Les profils comportementaux calculés par le moteur Python, à partir des mains enregistrées,
/// dans les limites des permissions et d'un échantillon minimal.</summary>
public sealed class BehaviorService(PythonWorker worker, PokerRepository repository, PermissionService permissions, Func<int> minSample)
{
    private readonly PythonWorker _worker = worker;
    private readonly PokerRepository _repository = repository;
    private readonly PermissionService _permissions = permissions;
    private readonly Func<int> _minSample = minSample;
}
