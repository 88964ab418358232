using System;
using System.Threading;

namespace Mathworks.Distcomp.DotnetUtilities
{
	/// <summary>
	/// Base for classes that release resources: Dispose runs each release once, however often it
	/// is called, and the finalizer runs only the unmanaged one.
	/// </summary>
	public abstract class DisposableClass : IDisposable
	{
		/// <summary>
		/// 0 until the first dispose, then 1.
		/// </summary>
		private int fDisposed;

		~DisposableClass()
		{
			dispose(false);
		}

		public void Dispose()
		{
			dispose(true);
			GC.SuppressFinalize(this);
		}

		protected void throwIfDisposed()
		{
			if(fDisposed != 0)
			{
				throw new ObjectDisposedException(GetType().Name);
			}
		}

		protected abstract void disposeManagedResources();

		protected abstract void disposeUnmanagedResources();

		private void dispose(bool disposeManaged)
		{
			if(Interlocked.Exchange(ref fDisposed, 1) != 0)
			{
				return;
			}

			if(disposeManaged)
			{
				disposeManagedResources();
			}
			disposeUnmanagedResources();
		}
	}
}
