using System;
using System.Threading;

namespace Hi.Parallels
{
	/// <summary>Monitor locks usable with a using statement.</summary>
	public static class LockUtil
	{
		/// <summary>Enters the monitor of <paramref name="target"/>; disposing the result leaves it.</summary>
		public static IDisposable Lock(object target)
		{
			ArgumentNullException.ThrowIfNull(target);
			Monitor.Enter(target);
			return new Releaser(target);
		}

		private sealed class Releaser(object target) : IDisposable
		{
			private object _target = target;

			public void Dispose()
			{
				object t = Interlocked.Exchange(ref _target, null);
				if (t != null) Monitor.Exit(t);
			}
		}
	}
}
