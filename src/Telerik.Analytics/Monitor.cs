/*
 * Public analytics monitor that relays each call to a MonitorEx instance created in the
 * constructor and held for the object's lifetime. All members except Start(string) forward their
 * arguments unchanged and return what MonitorEx returns. Start(string) also finds the version of
 * the assembly that called it and passes it along with the app id.
 */
using System;
using System.Reflection;
using Telerik.Analytics.Core;
using CodeUtil = Telerik.Analytics.Utility.CodeUtil;
using Telerik.Analytics.Utility;

namespace Telerik.Analytics
{
	/// <summary>
	/// Thin monitoring class that simply relays to internal implementation (MonitorEx).
	/// This public class will be doc'd and have consistent exception/logging behavior.
	/// </summary>
	public sealed class Monitor : IMonitor
	{
		/// <summary>
		/// Hidden from debugger variable views, so inspecting a Monitor shows only its public
		/// members.
		/// </summary>
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		private MonitorEx Private { get; set; }

		public Monitor()
		{
			// Passes this so MonitorEx holds a reference back to the public wrapper that owns it.
			Private = new MonitorEx(this);
		}

		public string DeviceId
		{
			get { return Private.DeviceId; }
		}

		public void Disable()
		{
			Private.Disable();
		}

		public bool IsStarted
		{
			get { return Private.IsStarted; }
		}

		/// <summary>
		/// NoInlining keeps Start as a real stack frame, so GetCallingAssembly reports the assembly
		/// of the code that called Start rather than the caller one level further out.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public IMonitor Start(string appId)
		{
			Assembly callingAssembly = Assembly.GetCallingAssembly();
			// Takes the version of that calling assembly, with AssemblyUtil.EmptyVersion given to
			// SafeExpr as the alternate value for the lookup.
			string entryAssemblyVer = CodeUtil.SafeExpr(
				() => AssemblyUtil.GetAssemblyVersion(callingAssembly),
				AssemblyUtil.EmptyVersion );
			return Private.Start(appId, entryAssemblyVer);
		}

		/// <summary>
		/// Unlike the app-id overload, no calling-assembly version is computed here; the settings
		/// object is handed over as is.
		/// </summary>
		public IMonitor Start(MonitorSettings settings)
		{
			return Private.Start(settings);
		}

		public void Stop()
		{
			Private.Stop();
		}

		public void Stop(TimeSpan waitForCompletion)
		{
			Private.Stop(waitForCompletion);
		}

		public IMonitor TrackEvent(string name)
		{
			return Private.TrackEvent(name);
		}

		public IMonitor TrackEvent(string name, Properties properties)
		{
			return Private.TrackEvent(name, properties);
		}

		public IMonitor TrackException(Exception exception)
		{
			return Private.TrackException(exception);
		}

		public IMonitor TrackException(Exception exception, string message)
		{
			return Private.TrackException(exception, message);
		}

		public IMonitor TrackException(Exception exception, string format, params object[] args)
		{
			return Private.TrackException(exception, format, args);
		}

		public IMonitor TrackExceptionRaw( string exceptionType, string exceptionMessage, string stacktrace, string message )
		{
			return Private.TrackExceptionRaw(exceptionType, exceptionMessage, stacktrace, message);
		}

		/// <summary>
		/// Returns an ITimer instead of IMonitor, so timing calls cannot be chained like the Track
		/// methods.
		/// </summary>
		public ITimer TrackTimingStart(string name)
		{
			return Private.TrackTimingStart(name);
		}

		public ITimer TrackTimingStart(string name, Properties properties)
		{
			return Private.TrackTimingStart(name, properties);
		}

		/// <summary>
		/// Takes an already measured duration instead of starting a timer.
		/// </summary>
		public IMonitor TrackTimingRaw(string name, TimeSpan elapsed)
		{
			return Private.TrackTimingRaw(name, elapsed);
		}

		public IMonitor TrackTimingRaw(string name, TimeSpan elapsed, Properties properties)
		{
			return Private.TrackTimingRaw(name, elapsed, properties);
		}

		public IMonitor TrackValue(string name, long value)
		{
			return Private.TrackValue(name, value);
		}

		public IMonitor TrackValue(string name, long value, Properties properties)
		{
			return Private.TrackValue(name, value, properties);
		}
	}
}
