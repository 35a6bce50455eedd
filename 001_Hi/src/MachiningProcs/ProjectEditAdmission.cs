using System;
using System.Threading;

namespace Hi.MachiningProcs;

/// <summary>
/// Released ownership of one admitted project edit, whatever the edit threw.
/// The project change lock is held for the whole admitted edit, so leaking
/// this handle would hold the lock past the edit, or past the cancellation
/// that would otherwise have been delivered.
/// </summary>
public sealed class ProjectEditAdmission : IDisposable
{
	// The service that issued this handle, so the lock token is released
	// against the same instance that issued it. Cleared on release, which
	// makes a second Dispose a plain no-op.
	private LocalProjectService? _service;

	internal ProjectEditAdmission(LocalProjectService? service, long projectGeneration, bool projectChangeInFlight)
	{
		_service = service;
		// A handle built without a service is not admitted and holds no lock, so disposing it
		// releases nothing.
		IsAdmitted = service is not null;
		ProjectGeneration = projectGeneration;
		ProjectChangeInFlight = projectChangeInFlight;
	}

	public bool IsAdmitted { get; }

	public long ProjectGeneration { get; }

	public bool ProjectChangeInFlight { get; }

	public void Dispose()
	{
		// Exchange takes the service exactly once even under concurrent Dispose calls, so the lock
		// is released at most once.
		Interlocked.Exchange(ref _service, null)?.ReleaseProjectChangeLock();
	}
}
