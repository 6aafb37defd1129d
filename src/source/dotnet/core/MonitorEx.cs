/*
 * Acts as the monitor behind the public API: most public calls go through Api.Call under a caller
 * name, are checked and sanitized through Check, and are then handed to Session, Dispatch and the
 * other services that the constructor builds through Bootstrap. Start turns the caller's settings
 * into a cleaned copy held in Settings and reports non-default options to Internal. SessionStart
 * then opens storage, loads local settings and starts the dispatcher, session and app events in
 * that order. Stop and Disable tear this down through SessionStop, while SessionSuspend and
 * SessionResume either keep the session or end it and open a new one. Start, Stop and Disable
 * serialize on _lifecycleLock, and IsStarted is the shared flag that makes repeated starts and
 * stops harmless.
 */
using System;
using Telerik.Analytics.Interfaces;
using Telerik.Analytics.Utility;
using Telerik.Analytics.Helpers;
using Telerik.Analytics.Logging;

namespace Telerik.Analytics.Core
{
    /// <summary>
    /// Core monitor class for API methods to log information for the various events.
    /// Supports basic instrumentation events, system and application errors,
    /// statistics and performance gathering.
    /// </summary>
    internal class MonitorEx : IMonitor
    {
        /// <summary>
        /// Guards the start, stop and disable sequences. Disable calls Stop while already holding
        /// it; because a C# lock is re-entrant on the same thread, that nested acquisition does not
        /// block.
        /// </summary>
        private readonly object _lifecycleLock = new object();
        /// <summary>
        /// UTC time stamped at the end of SessionSuspend, which SessionResume subtracts from the
        /// current time to measure the pause. Before any suspend it holds DateTime's default value,
        /// so a resume at that point sees a very long pause and restarts the session.
        /// </summary>
        private DateTime _lifecycleSuspendedAt;
        /// <summary>
        /// Timer for the current lifecycle phase, named $Lifecycle.Running or $Lifecycle.Suspended;
        /// each phase change stops (or, on a timed-out resume, cancels) the old timer before
        /// replacing it. It is first assigned in SessionStart, so SessionStop, SessionSuspend and
        /// SessionResume rely on a session having been started.
        /// </summary>
        private ITimer _lifecycleTimer;

        /// <summary>
        /// Api is assigned before the try block, so it exists even if a later Bootstrap call
        /// throws. The services are created in dependency order, each after the ones it is given,
        /// and are stored into the properties only after every creation succeeded; a failure
        /// therefore leaves all service properties null, and the exception message is passed to the
        /// static output logger inside CodeUtil.SafeAction instead of being rethrown.
        /// </summary>
        public MonitorEx(IMonitor monitor)
        {
            Api = Bootstrap.CreateMonitorApiCaller(this, monitor);

            try
            {
                // WARNING: Initialization code - take care of circular dependencies!
                var crypto = Bootstrap.CreateCryptographyUtil();
                var filesystem = Bootstrap.CreateFileSystem();
                var log = Bootstrap.CreateRichLogger(RichLogger.StaticOutputLogger);
                var check = Bootstrap.CreateArgumentChecker(log);
                var clock = Bootstrap.CreateRealTimeClock();
                var internalLog = Bootstrap.CreateInternalLog(clock);
                var environment = Bootstrap.CreateEnvironmentInfo(internalLog);
                var tracker = Bootstrap.CreateUniquenessTracker(filesystem, internalLog);
                var local = Bootstrap.CreateLocalSettings(filesystem, internalLog);
                var session = Bootstrap.CreateSessionData(crypto, clock, tracker);
                var dispatcher = Bootstrap.CreateDispatcher(crypto, filesystem, environment, internalLog, local, log, session, clock, tracker);
                var appevents = Bootstrap.CreateAppAutoEvents(this);

                Crypto = crypto;
                Filesystem = filesystem;
                Log = log;
                Check = check;
                Clock = clock;
                Internal = internalLog;
                Environment = environment;
                Tracker = tracker;
                Local = local;
                Session = session;
                Dispatch = dispatcher;
                AppEvents = appevents;
            }
            catch (Exception exception)
            {
                CodeUtil.SafeAction(() => RichLogger.StaticOutputLogger.LogError("Error creating monitor: " + exception.Message));
            }
        }

        // effectively readonly, hides accessor and protects instance during initialization:
        public virtual IRichLogger Log { get; private set; }
        /// <summary>
        /// Null until a successful Start; each later Start replaces it with a fresh sanitized copy.
        /// Stop does not clear it, and SessionStart, SessionResume and Dispatch.Start read it.
        /// </summary>
        public virtual MonitorSettings Settings { get; private set; }
        public virtual IArgumentChecker Check { get; private set; }
        public virtual IMonitorApiCaller Api { get; private set; }

        public virtual IInternalLog Internal { get; private set; }
        // effectively readonly, hides accessor and protects instance during initialization:
        public virtual IFileSystem Filesystem { get; private set; }
        public virtual IEnvironmentInfo Environment { get; private set; }
        public virtual ISessionData Session { get; private set; }
        public virtual IDispatcher Dispatch { get; private set; }
        public virtual ILocalSettings Local { get; private set; }
        public virtual IAppAutoEvents AppEvents { get; private set; }
        public virtual ICryptographyUtil Crypto { get; private set; }
        public virtual IRealTimeClock Clock { get; private set; }
        public virtual IUniquenessTracker Tracker { get; private set; }

        /// <summary>
        /// Reads the device id held by Local through Api.Call under the name DeviceId, with
        /// String.Empty given as the call's third argument.
        /// </summary>
        public string DeviceId
        {
            get
            {
                return Api.Call(
                    "DeviceId",
                    callerId => Local.DeviceId,
                    String.Empty);
            }
        }

        /// <summary>
        /// Stops a running monitor first and only then sets Api.Enabled to false, both under
        /// _lifecycleLock, so a concurrent Start cannot run between the two steps.
        /// </summary>
        public void Disable()
        {
            Api.Call(
                "Disable",
                callerId =>
                    {
                        lock (_lifecycleLock)
                        {
                            if (IsStarted)
                            {
                                Stop();
                            }

                            Api.Enabled = false;
                        }
                    });
        }

        /// <summary>
        /// Set true as the last step of SessionStart and false in SessionStop before the services
        /// are shut down; Start and Stop use it to ignore repeated calls.
        /// </summary>
        public bool IsStarted { get; private set; }

        /// <remarks>
        /// Not supported (throws NSE).
        /// For version compatibility
        /// </remarks>
        public IMonitor Start(string appId)
        {
            throw new NotSupportedException("MonitorEx.Start");
        }

        /// <summary>
        /// Wraps the two arguments in a new MonitorSettings and hands it to Start(settings), which
        /// performs its own Api.Call and locking; every other setting keeps its default.
        /// </summary>
        internal IMonitor Start(string appId, string productVersion)
        {
            return Api.Call(
                "Start",
                callerId =>
                {
                    // only existing public api that take appId and productVersion -> added internal variant
                    var settings = new MonitorSettings(appId) { ProductVersion = productVersion };
                    Start(settings);
                });
        }

        /// <summary>
        /// Validates and copies the caller's settings, then starts the session, all under
        /// _lifecycleLock. A second Start while running is logged and ignored, and a failed
        /// required check (null settings, invalid AppId, or a ProductSecret that is present but
        /// invalid or empty) returns before Settings is replaced or the session starts.
        /// </summary>
        public IMonitor Start(MonitorSettings settings)
        {
            return Api.Call(
                "Start",
                callerId =>
                    {
                        lock (_lifecycleLock)
                        {
                            if (IsStarted)
                            {
                                Log.LogInfoF("{0} ignored: monitor is already running", callerId);
                                return;
                            }

                            if (Check.IsNullOrInvalidObject(callerId, "settings", settings)) { return; }

                            // The caller's logger is installed before the remaining checks; Check
                            // was built around this same rich logger, so their messages reach it.
                            // With no logger given, output goes to the static null logger.
                            Log.Logger = settings.Logger ?? RichLogger.StaticNullLogger;

                            // Sanitize the input, then put it in a new object
                            // that is specifically just for our core to stash away
                            // all the settings we need for this application.

                            if (!Check.IsValidAppId(callerId, "AppId", settings.AppId)) { return; }
                            // AppId is kept in lower case, so "MyApp" becomes "myapp", and this
                            // form is used for Settings, the storage folder and Local.Load.
                            var appId = settings.AppId.ToLower();

                            // A null ProductSecret is allowed and falls back to
                            // Config.ProductSecretDefault; only a non-null value that fails the
                            // check aborts the start.
                            if (settings.ProductSecret != null &&
                                Check.IsNullOrInvalidOrEmpty(callerId, "ProductSecret", settings.ProductSecret))
                            {
                                return;
                            }

                            var productSecret = settings.ProductSecret ?? Config.ProductSecretDefault;

                            // Soft check only, just warn in log (client-side only check):
                            Check.IsValidVersion(callerId, "ProductVersion", settings.ProductVersion);

                            var properties = Check.SanitizeProperties(callerId, "Properties", settings.SessionProperties);
                            var superProperties = Check.SanitizeProperties(callerId, "SuperProperties", settings.SuperProperties);
                            // Both intervals are sanitized against the minimum and maximum from
                            // Config, so Settings and the default comparison below see the
                            // sanitized value, not the raw input.
                            var sessionTimeout = Check.SanitizeTimespan(
                                callerId, "SessionTimeout", settings.SessionTimeout,
                                Config.SessionTimeoutMinimum, Config.SessionTimeoutMaximum);
                            var sendInterval = Check.SanitizeTimespan(
                                callerId, "SendInterval", settings.SendInterval,
                                Config.DispatchSendIntervalMinimum, Config.DispatchSendIntervalMaximum);
                            // Optional values are handled softly: a null or invalid Location,
                            // ClientIp or ServerEndpoint becomes null instead of stopping the
                            // start.
                            var location = settings.Location != null && Check.IsValidGeolocation(callerId, "Location", settings.Location)
                                ? settings.Location
                                : null;
                            var clientIp = settings.ClientIp != null && Check.IsValidIpAddress(callerId, "ClientIp", settings.ClientIp)
                                ? settings.ClientIp
                                : null;
                            var serverEndpoint = settings.ServerEndpoint != null && Check.IsValidUri(callerId, "ServerEndpoint", settings.ServerEndpoint)
                                ? settings.ServerEndpoint
                                : null;

                            // The prefix is path-sanitized because SessionStart combines it into
                            // the storage folder path.
                            var sfprefix = Check.SanitizePath(callerId, "StorageFolderPrefix", settings.StorageFolderPrefix);

                            // persist settings (under sanitized name)
                            Settings = new MonitorSettings(appId)
                            {
                                AutoTrackUnhandledExceptions = settings.AutoTrackUnhandledExceptions,
                                ClientIp = clientIp,
                                IsInternalData = settings.IsInternalData,
                                Location = location,
                                Logger = Log,
                                ProductSecret = productSecret,
                                ProductVersion = settings.ProductVersion,
                                SendInterval = sendInterval,
                                ServerEndpoint = serverEndpoint,
                                SessionProperties = properties,
                                SessionTimeout = sessionTimeout,
                                StorageFolderPrefix = sfprefix,
                                StorageQuotaInMb = settings.StorageQuotaInMb,
                                SuperProperties = superProperties,
                                UseHttpCompression = settings.UseHttpCompression,
                                UseHttps = settings.UseHttps
                            };

                            // Proxy is not part of sanitization/deduping,
                            // just account for it as custom setting.
                            if (settings.Proxy != null)
                            {
                                // Proxy is copied onto the new Settings after construction and
                                // reported to Internal with the value true.
                                Settings.Proxy = settings.Proxy;
                                Internal.TrackEvent("Proxy", true);
                            }

                            // track non-default (custom) configuration parameters.
                            var defaults = new MonitorSettings(null);

                            // client-specific settings
                            if (Settings.AutoTrackUnhandledExceptions != defaults.AutoTrackUnhandledExceptions)
                            {
                                // Each option below that differs from a default MonitorSettings
                                // instance is reported to Internal; ClientIp, Location,
                                // ServerEndpoint, ProductVersion and IsInternalData are not
                                // compared.
                                Internal.TrackEvent(
                                    "AutoTrackUnhandledExceptions",
                                    Settings.AutoTrackUnhandledExceptions);
                            }

                            if (Settings.SessionTimeout != defaults.SessionTimeout)
                            {
                                Internal.TrackEvent(
                                    "SessionTimeout",
                                    Settings.SessionTimeout.ToString());
                            }

                            if (Settings.SendInterval != defaults.SendInterval)
                            {
                                Internal.TrackEvent(
                                    "SessionSend",
                                    Settings.SendInterval.ToString());
                            }
                            if (Settings.StorageFolderPrefix != defaults.StorageFolderPrefix)
                            {
                                Internal.TrackEvent(
                                    "StorageFolderPrefix",
                                    Settings.StorageFolderPrefix);
                            }

                            if (Settings.StorageQuotaInMb != defaults.StorageQuotaInMb)
                            {
                                Internal.TrackEvent(
                                    "StorageQuotaInMb",
                                    Settings.StorageQuotaInMb);
                            }

                            if (Settings.UseHttpCompression != defaults.UseHttpCompression)
                            {
                                Internal.TrackEvent(
                                    "UseHttpCompression",
                                    Settings.UseHttpCompression);
                            }

                            if (Settings.UseHttps != defaults.UseHttps)
                            {
                                Internal.TrackEvent(
                                    "UseHttps",
                                    Settings.UseHttps);
                            }

                            // Start actual work
                            SessionStart();
                            Log.LogInfoF("{0}: monitor is started ({1} version {2})", callerId, "dotnet", "4.0.104");
                        }
                    });
        }

        public void Stop()
        {
            Stop(Config.StopWaitForCompletion);
        }

        /// <summary>
        /// Ignored with an info message when the monitor is not started. Otherwise it ends the
        /// session with reason Stop, which records the event $Stop.Stop, and then switches Log back
        /// to the static null logger until the next Start installs a logger.
        /// </summary>
        public void Stop(TimeSpan waitForCompletion)
        {
            Api.Call(
                "Stop",
                callerId =>
                    {
                        lock (_lifecycleLock)
                        {
                            // must be running
                            if (!IsStarted)
                            {
                                Log.LogInfoF("{0} ignored: monitor is not running", callerId);
                                return;
                            }

                            SessionStop(waitForCompletion, "Stop");
                            Log.LogInfoF("{0}: monitor is stopped", callerId);

                            Log.Logger = RichLogger.StaticNullLogger;
                        }
                    });
        }

        public IMonitor TrackEvent(string name)
        {
            return TrackEvent(name, null);
        }

        /// <summary>
        /// Rejects a null, invalid or empty name, then sanitizes the name and properties before
        /// adding the event to the session; this path does not consult IsStarted.
        /// </summary>
        public IMonitor TrackEvent(string name, Properties properties)
        {
            return Api.Call(
                "TrackEvent",
                callerId =>
                    {
                        if (Check.IsNullOrInvalidOrEmpty(callerId, "name", name)) { return; }

                        // sanitize, then use in flow
                        var sanitizedName = Check.SanitizeEventName(callerId, "name", name);
                        var sanitizedProperties = Check.SanitizeProperties(callerId, "properties", properties);

                        Session.AddEvent(sanitizedName, sanitizedProperties);
                    });
        }

        public IMonitor TrackException(Exception exception)
        {
            return TrackException(exception, null);
        }

        /// <summary>
        /// Only a null or invalid exception stops tracking; the optional message goes through
        /// SanitizeString with the bound 1000 before both reach the session.
        /// </summary>
        public IMonitor TrackException(Exception exception, string message)
        {
            return Api.Call(
                "TrackException",
                callerId =>
                    {
                        if (Check.IsNullOrInvalidObject(callerId, "exception", exception)) { return; }

                        // sanitize, then use in flow
                        var sanitizedMessage = Check.SanitizeString(callerId, "message", message, 1000);

                        Session.AddException(exception, sanitizedMessage);
                    });
        }

        /// <remarks>
        /// Convenience variant for easy C/C++-style message and format arguments.
        /// Uses a pre-sanitize step for cleaning up the message before using it.
        /// </remarks>
        public IMonitor TrackException(Exception exception, string format, params object[] args)
        {
            // Formats first with SanitizeFormat, then delegates to TrackException(exception,
            // message), which runs its own Api.Call, null check and message sanitizing, so a null
            // exception is rejected only after formatting.
            return Api.Call(
                "TrackException",
                callerId =>
                    {
                        var sanitizedMessage = Check.SanitizeFormat(callerId, "format", format, args);
                        TrackException(exception, sanitizedMessage);
                    });
        }

        /// <summary>
        /// Reports an exception given only as strings, under the caller name TrackException. No
        /// field is required; each goes through SanitizeString with its own bound: 100 for the
        /// type, 1000 for both messages and 10000 for the stack trace.
        /// </summary>
        public IMonitor TrackExceptionRaw(
            string exceptionType, string exceptionMessage, string stacktrace, string message)
        {
            return Api.Call(
                "TrackException",
                callerId =>
                {
                    var sanitizedType = Check.SanitizeString(callerId, "exceptionType", exceptionType, 100);
                    var sanitizedExceptionMessage = Check.SanitizeString(callerId, "exceptionMessage", exceptionMessage, 1000);
                    var sanitizedStacktrace = Check.SanitizeString(callerId, "stacktrace", stacktrace, 10000);
                    var sanitizedMessage = Check.SanitizeString(callerId, "message", message, 1000);
                    Session.AddExceptionRawMessage(sanitizedType, sanitizedExceptionMessage, sanitizedStacktrace, sanitizedMessage);
                });
        }

        public ITimer TrackTimingStart(string name)
        {
            return TrackTimingStart(name, null);
        }

        /// <summary>
        /// Returns a running Timer for a valid name. For an invalid name it returns a Timer with an
        /// empty name rather than null, and a Timer for the raw name is built on every call to
        /// serve as Api.Call's third argument.
        /// </summary>
        public ITimer TrackTimingStart(string name, Properties properties)
        {
            return Api.Call(
                "TrackTimingStart",
                callerId =>
                {
                    if (Check.IsNullOrInvalidOrEmpty(callerId, "name", name)) { return new Timer(string.Empty); }

                    // sanitize, then use in flow
                    var sanitizedName = Check.SanitizeEventName(callerId, "name", name);
                    var sanitizedProperties = Check.SanitizeProperties(callerId, "properties", properties);

                    return new Timer(this, sanitizedName, sanitizedProperties, true);
                },
                new Timer(name));
        }

        public IMonitor TrackTimingRaw(string name, TimeSpan elapsed)
        {
            return TrackTimingRaw(name, elapsed, null);
        }

        /// <summary>
        /// Records a duration measured by the caller; elapsed is passed through unchecked, and only
        /// the name and properties are validated and sanitized.
        /// </summary>
        public IMonitor TrackTimingRaw(string name, TimeSpan elapsed, Properties properties)
        {
            return Api.Call(
                "TrackTimingRaw",
                callerId =>
                    {
                        if (Check.IsNullOrInvalidOrEmpty(callerId, "name", name)) { return; }

                        // sanitize, then use in flow
                        var sanitizedName = Check.SanitizeEventName(callerId, "name", name);
                        var sanitizedProperties = Check.SanitizeProperties(callerId, "properties", properties);

                        Session.AddTiming(sanitizedName, elapsed, sanitizedProperties);
                    });
        }

        public IMonitor TrackValue(string name, long value)
        {
            return TrackValue(name, value, null);
        }

        /// <summary>
        /// Same validation as TrackEvent; the value reaches the session unchanged, including zero
        /// and negative values.
        /// </summary>
        public IMonitor TrackValue(string name, long value, Properties properties)
        {
            return Api.Call(
                "TrackValue",
                callerId =>
                    {
                        if (Check.IsNullOrInvalidOrEmpty(callerId, "name", name)) { return; }

                        // sanitize, then use in flow
                        var sanitizedName = Check.SanitizeEventName(callerId, "name", name);
                        var sanitizedProperties = Check.SanitizeProperties(callerId, "properties", properties);

                        Session.AddValue(sanitizedName, value, sanitizedProperties);
                    });
        }

        /// <summary>
        /// Opens a new session. Start calls it under _lifecycleLock and SessionResume calls it
        /// after a timeout; it takes no lock and checks no flag itself. Storage is opened before
        /// Local.Load, Dispatch is started before Session.Start receives it, and IsStarted becomes
        /// true only after every step has run.
        /// </summary>
        public void SessionStart()
        {
            // manual starting event to help distinguish session data
            Session.AddEvent("$Start", null);

            // manual starting value to measure session running time (stopped in SessionStop)
            _lifecycleTimer = new Timer(this, "$Lifecycle.Running", null, false);

            // create GUID for first and each new session
            var sessionId = GuidUtil.NewGuid();

            // open data caching for monitor
            // (use the app id shortened to 12 chars as folder name)
            var monitorFolder = StringUtil.Chop(Settings.AppId, 12);
            // A null prefix becomes "", and Path.Combine then yields just the shortened AppId, so
            // an AppId "abcdefghijklmnop" with no prefix opens the folder "abcdefghijkl".
            Filesystem.Open(
                System.IO.Path.Combine(
                    monitorFolder,
                    Settings.StorageFolderPrefix ?? ""),
                Log);

            // must check for new device id version before tracking first session event.
            Local.Load(Settings.AppId);
            // Incremented once per SessionStart, including the restart after a resume timeout.
            Local.StartNumber++;

            Dispatch.Start(Settings);
            Session.Start(Dispatch, sessionId);
            AppEvents.Start(Settings);
            IsStarted = true;
        }

        /// <summary>
        /// Ends the current session at most once: a call while not started returns at once. The
        /// reason is appended to the stop event, so "Timeout" gives $Stop.Timeout. IsStarted is
        /// cleared before shutdown begins; dispatch processing, app events and the session stop
        /// first, the dispatcher then gets the caller's timeout, and storage and clock are closed
        /// last.
        /// </summary>
        public void SessionStop(TimeSpan timeout, string reason)
        {
            // guard against multiple shutdowns (stop must run at most once per session!)
            if (!IsStarted) { return; }

            // stop manual timing for session length (in case of time- or manual-out)
            _lifecycleTimer.Stop();

            // manual stopping event to help distinguish session data
            Session.AddEvent("$Stop." + reason, null);
            IsStarted = false;

            // stop processing session data before stopping session of application:
            Dispatch.StopProcessing();
            AppEvents.Stop();
            Session.Stop();
            Dispatch.Stop(new DynamicTimeout(timeout), false);

            // unlock, flush, and close monitor data caching
            Filesystem.Close();
            Clock.Stop();
        }

        /// <summary>
        /// Swaps the running phase for a suspended one, asks the session to send now, and stops the
        /// dispatcher with a zero timeout and the flag true, unlike SessionStop, which passes
        /// false. The suspend time is stamped last, so the pause measured later excludes this work.
        /// It does not check IsStarted.
        /// </summary>
        public void SessionSuspend()
        {
            // Special edge case for silently and/or 'incorrectly' suspended
            // and resumed apps.
            // Start and stop manual timing to smoothen timestamps:
            _lifecycleTimer.Stop();
            _lifecycleTimer = new Timer(this, "$Lifecycle.Suspended", null, false);

            // *Try* to dispatch data now. If apps are suspended the current network action will
            // stop, so with next resume we re-try this.
            Session.SendDataNow();
            Dispatch.Stop(new DynamicTimeout(TimeSpan.Zero), true);

            _lifecycleSuspendedAt = TimeUtil.UtcNow;
        }

        /// <summary>
        /// Returns true when the pause since SessionSuspend is at least zero and shorter than
        /// Settings.SessionTimeout. In that case the suspended phase is swapped for a running one
        /// and pending data is sent; otherwise the old session ends and a new one starts.
        /// </summary>
        public bool SessionResume()
        {
            // Measure suspension time
            var suspended = TimeUtil.UtcNow - _lifecycleSuspendedAt;
            // With a 30-minute SessionTimeout, a 5-minute pause resumes, while a 45-minute pause,
            // or a negative one after the system clock moved back, restarts the session.
            var resumed = suspended >= TimeSpan.Zero && suspended < Settings.SessionTimeout;

            // Special edge-case silent process suspension handling
            if (resumed)
            {
                // Start and stop manual timing to smoothen timestamps
                _lifecycleTimer.Stop();
                _lifecycleTimer = new Timer(this, "$Lifecycle.Running", null, false);

                Session.SendDataNow();
            }
            else
            {
                // time correction for different timestamps/storing
                Clock.TurnBackTheTime(suspended);

                // stopping manual value is invalid (we skipped first part of resumed data)
                _lifecycleTimer.Cancel();

                // Before this stop, the clock is told to leave the pause out of later elapsed
                // times, and the lifecycle timer is cancelled rather than stopped. The stop gets a
                // zero timeout, and SessionStart follows at once with a new session id.
                SessionStop(TimeSpan.Zero, "Timeout");
                SessionStart();
            }

            return resumed;
        }
    }
}
