/*
 * Exposes the machining project of the local project service, reading null when that service is
 * absent.
 */
using Hi.Common;

namespace Hi.MachiningProcs;

public interface IProjectService : IMachiningProjectGetter
{
    LocalProjectService GetLocalProjectService();
    MachiningProject MachiningProject
    {
        get => GetLocalProjectService()?.MachiningProject;
        set
        {
            var localProjectService = GetLocalProjectService();
            // When there is no local service, the assignment is silently dropped.
            if (localProjectService == null)
                return;
            localProjectService
                .SelfInvoke(c => c.MachiningProject = value);
        }
    }
}
