#define TK_INTL_NOX

using System;
using System.Threading;
using Telerik.Analytics.Data;
using Telerik.Analytics.Helpers;
using Telerik.Analytics.Interfaces;
using Telerik.Analytics.Json;
using Telerik.Analytics.Storage;
using Telerik.Analytics.Utility;

using CodeUtil = Telerik.Analytics.Utility.CodeUtil;
using DebugUtil = Telerik.Analytics.Utility.DebugUtil;
using WaitHandleUtil = Telerik.Analytics.Utility.WaitHandleUtil;
using StringUtil = Telerik.Analytics.Utility.StringUtil;

namespace Telerik.Analytics.Core
{
	internal class Dispatcher : IDispatcher
	{
		private readonly ICryptographyUtil _crypto = null;
		private readonly IFileSystem       _filesystem = null;
		private readonly IEnvironmentInfo _environment = null;
		private readonly IInternalLog _internallog = null;
		private readonly ILocalSettings _localsettings = null;
		private readonly IRichLogger _log = null;
		private readonly ISessionData _session = null;
		private readonly IRealTimeClock _clock = null;
		private readonly IUniquenessTracker _tracker = null;
		private readonly Submitter _sessionSubmitter;
		private MonitorSettings _settings = null;
		private bool _isRunning = false;

		private readonly AutoResetEvent   _sessionDataReady = new AutoResetEvent(false);
		private readonly ManualResetEvent _sessionCompleted = new ManualResetEvent(false);
		private readonly ManualResetEvent _sessionHasSentFirstPacket = new ManualResetEvent(false);

		private static readonly TimeSpan LockTimeoutMargin = TimeSpan.FromSeconds(20);
		private static readonly object _abandonedSessionsSubmitterSyncRoot = new object();

		public Dispatcher(
			ICryptographyUtil crypto,
			IFileSystem filesystem,
			IEnvironmentInfo environment,
			IInternalLog internallog,
			ILocalSettings localsettings,
			IRichLogger log,
			ISessionData session,
			IRealTimeClock clock,
			IUniquenessTracker tracker)
		{
			_crypto = crypto;
			_filesystem  = filesystem;
			_environment = environment;
			_internallog = internallog;
			_localsettings = localsettings;
			_log = log;

			_session = session;
			_clock   = clock;
			_tracker = tracker;
			_sessionSubmitter = new Submitter(_crypto, _localsettings, _log);
		}

		public void Start( MonitorSettings settings )
		{
			_settings = settings;
			_isRunning = true;

			_sessionSubmitter.Start();

			_sessionDataReady.Reset();
			_sessionCompleted.Reset();
			_sessionHasSentFirstPacket.Reset();

			ThreadPool.QueueUserWorkItem(_ => IncomingDataLoop());
		}

		public void StopProcessing() { _isRunning = false; }

		public void Stop(DynamicTimeout timeout, bool isSuspending)
		{
			Submitter finalSubmitter = new Submitter(_crypto, _localsettings, _log);
			finalSubmitter.Start();

			GetAndSendNextPacket(finalSubmitter, timeout.Remaining, "Last session data");

			// Allow the app to shutdown even if the ConnectedReachNetworkAsync() never returned.
			// This can happen if a network has been established but the network connection turns 
			// out to not have any internet access. (In Windows Phone this is called "Connected, No Internet")
			WaitHandleUtil.WaitOne(_sessionHasSentFirstPacket, timeout.Remaining);

			// Only tear down the session submitter on final exit (suspending=0), otherwise we will
			// no longer be able to submit any more data later on
			if (!isSuspending)
				_sessionSubmitter.Stop(timeout.Remaining);

			_sessionDataReady.Set();

			if (!isSuspending)
				WaitHandleUtil.WaitOne(_sessionCompleted);
		}

		public void NotifyNextSessionDataReady()
		{
			if (_isRunning)
				_sessionDataReady.Set();
		}

		private void IncomingDataLoop()
		{
			CodeUtil.SafeAction(
				() =>
				{
					while (_isRunning)
					{
						WaitHandleUtil.WaitOne(_sessionDataReady, _settings.SendInterval);
						GetAndSendNextPacket(_sessionSubmitter, Config.DispatchSubmitTimeout, "Session data");
						_sessionHasSentFirstPacket.Set();
					}
				});

			// Signal _sessionCompleted (a race condition here is acceptable)
			_sessionCompleted.Set();
		}

		private void GetAndSendNextPacket(Submitter submitter, TimeSpan timeout, string description)
		{
			SessionDataPacket packet = _session.GetNextSessionData();

			// This can happen if you check GetNext too frequently
			if (packet == null)
				return;

			TrySendAbandonedSessions();
			_tracker.SaveToDisk();

			string str = packet.JsonSerialize(
				_internallog, _environment, _localsettings, _clock, 
				_settings, _session.SessionId);

			// If the storage quota has been exceeded, send the packet directly from memory
			int quotaInBytes = _settings.StorageQuotaInMb * 1024 * 1024;
			if (_filesystem.StorageUsedInBytes >= quotaInBytes)
			{
				if (quotaInBytes > 0)
					_log.LogInfoF("Storage quota of {0} MB is exceeded", _settings.StorageQuotaInMb);
				if (!submitter.Submit(_settings, timeout, description, str))
				{
					_log.LogInfoF("{0} was discarded", description);
					_internallog.TrackError("GetAndSendNextPacket.Discard", 
						string.Format("{0} len={1} quota={2}", description, str.Length, quotaInBytes));
				}
			}
			else
			{
				string safeName  = StringUtil.Chop(_session.SessionId, 12);
				string filename  = string.Format("amp-{0}-{1}", safeName, packet.Part);

				LockableFile file = new LockableFile(_filesystem, filename);
				if (!file.TryLock(timeout + LockTimeoutMargin))
					return;

				if (!file.WriteAllText(str))
				{
					file.Delete();
					_internallog.TrackError("GetAndSendNextPacket.WriteAllText",
						description + " len=" + str.Length);
				}
				else if (submitter.Submit(_settings, timeout, description, str))
				{
					file.Delete();
				}

				file.Unlock();
			}
		}

		private void TrySendAbandonedSessions()
		{
			CodeUtil.SafeAction(
				() =>
				{
					// Ensure we do not attempt to resend session/error logs asynchronously (can happen on Metro)
					lock (_abandonedSessionsSubmitterSyncRoot)
					{
						// Search the root directory for any files that may have been left over from a previous attempt
						string[] filenames = _filesystem.GetFiles("amp-*");
						foreach (string filename in filenames)
						{
							if (LockFileNaming.IsLockName(filename))
								continue;

							LockableFile file      = new LockableFile(_filesystem, filename);
							Submitter    submitter = new Submitter(_crypto, _localsettings, _log);
							submitter.Start();

							if (!file.TryLock(Config.DispatchSubmitTimeout + LockTimeoutMargin))
								continue;

							string str = file.ReadAllText();
							if (submitter.Submit(_settings, Config.DispatchSubmitTimeout, "Recovered session data", str))
								file.Delete();

							file.Unlock();
						}
				}
			});
		}
	}
}
