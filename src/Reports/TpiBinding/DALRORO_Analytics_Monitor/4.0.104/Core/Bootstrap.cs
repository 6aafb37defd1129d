/*
 * Holds one replaceable factory delegate per monitor dependency, so tests can swap any
 * implementation by assigning the matching property. The static constructor runs Reset, so every
 * property points at the real type before first use, and calling Reset again removes any
 * substitutes. The delegate parameters fix a build order. The clock comes before the internal log.
 * The file system and internal log come before the uniqueness tracker and local settings. The
 * tracker comes before session data, and all of these come before the dispatcher.
 */
using Telerik.Analytics.Helpers;
using Telerik.Analytics.Interfaces;
using Telerik.Analytics.Logging;
using Telerik.Analytics.Data;
using Telerik.Analytics.OS;
using Telerik.Analytics.Utility;
using Telerik.Analytics.Storage;
using Telerik.Analytics.Cardinality;

namespace Telerik.Analytics.Core
{
    /// <summary>
    /// Used to bootstrap the Analytics monitor.
    /// 
    /// Handles dependencies to implementations and can be used 
    /// to mock up dependencies in the Unit Tests.
    /// </summary>
    internal static class Bootstrap
    {
        /// <summary>
        /// Create an instance of IMonitorApiCaller
        /// </summary>
        public delegate IMonitorApiCaller MonitorApiCallerConstructor(
            MonitorEx impl, IMonitor publicMonitor);
        /// <summary>
        /// Takes both the internal MonitorEx and the public IMonitor, so the caller must have both
        /// built already.
        /// </summary>
        public static MonitorApiCallerConstructor CreateMonitorApiCaller { get; set; }

        /// <summary>
        /// Create an instance of ICryptographyUtil
        /// </summary>
        public delegate ICryptographyUtil CryptographyUtilConstructor();
        public static CryptographyUtilConstructor CreateCryptographyUtil { get; set; }

        /// <summary>
        /// Create an instance of IFileSystem
        /// </summary>
        public delegate IFileSystem FileSystemConstructor();
        /// <summary>
        /// Takes no parameters, so the file system can be created at any point in the chain.
        /// </summary>
        public static FileSystemConstructor CreateFileSystem { get; set; }

        /// <summary>
        /// Create an instance of IEnvironmentInfo
        /// </summary>
        public delegate IEnvironmentInfo EnvironmentInfoConstructor(IInternalLog internalLog);
        /// <summary>
        /// Needs an IInternalLog, so the internal log must exist before environment info is
        /// created.
        /// </summary>
        public static EnvironmentInfoConstructor CreateEnvironmentInfo { get; set; }

        /// <summary>
        /// Create an instance of IRichLogger
        /// </summary>
        public delegate IRichLogger RichLoggerConstructor(ILogger logger);
        public static RichLoggerConstructor CreateRichLogger { get; set; }

        /// <summary>
        /// Create an instance of IArgumentChecker
        /// </summary>
        public delegate IArgumentChecker ArgumentCheckerConstructor(IRichLogger richLogger);
        /// <summary>
        /// Built from an IRichLogger, which is itself built from an ILogger, so that logger chain
        /// comes first.
        /// </summary>
        public static ArgumentCheckerConstructor CreateArgumentChecker { get; set; }
   
        /// <summary>
        /// Create an instance of IRealTimeClock
        /// </summary>
        public delegate IRealTimeClock RealTimeClockConstructor();
        public static RealTimeClockConstructor CreateRealTimeClock { get; set; }

        /// <summary>
        /// Create an instance of IInternalLog
        /// </summary>
        public delegate IInternalLog InternalLogConstructor(IRealTimeClock clock);
        /// <summary>
        /// Every internal log depends on a clock, which makes CreateRealTimeClock the first factory
        /// to call in the chain.
        /// </summary>
        public static InternalLogConstructor CreateInternalLog { get; set; }
     
        /// <summary>
        /// Create an instance of IUniquenessTracker
        /// </summary>
        public delegate IUniquenessTracker UniquenessTrackerConstructor(IFileSystem filesystem, IInternalLog internalLog);
        /// <summary>
        /// Session data and the dispatcher both take an IUniquenessTracker, so a caller can pass
        /// one instance to both and they then share the same seen-key state.
        /// </summary>
        public static UniquenessTrackerConstructor CreateUniquenessTracker { get; set; }

        /// <summary>
        /// Create an instance of ILocalSettings
        /// </summary>
        public delegate ILocalSettings LocalSettingsConstructor(
            IFileSystem filesystem,
            IInternalLog internalLog);
        public static LocalSettingsConstructor CreateLocalSettings { get; set; }

        /// <summary>
        /// Create an instance of ISessionData
        /// </summary>
        public delegate ISessionData SessionDataConstructor(
            ICryptographyUtil crypto,
            IRealTimeClock clock,
            IUniquenessTracker tracker);
        public static SessionDataConstructor CreateSessionData { get; set; }

        /// <summary>
        /// Create an instance of IDispatcher
        /// </summary>
        public delegate IDispatcher DispatcherConstructor(
            ICryptographyUtil crypto,
            IFileSystem filesystem,
            IEnvironmentInfo environment,
            IInternalLog internalLog, 
            ILocalSettings local, 
            IRichLogger richLogger,
            ISessionData session, 
            IRealTimeClock clock,
            IUniquenessTracker tracker);
        /// <summary>
        /// Takes every core dependency except the API caller, the argument checker and auto-events,
        /// so it is built last among them.
        /// </summary>
        public static DispatcherConstructor CreateDispatcher { get; set; }

        /// <summary>
        /// Create an instance of IAppAutoEvents
        /// </summary>
        public delegate IAppAutoEvents AppAutoEventsConstructor(MonitorEx monitorEx);
        /// <summary>
        /// Receives the MonitorEx itself, so it can only be created once that object exists.
        /// </summary>
        public static AppAutoEventsConstructor CreateAppAutoEvents { get; set; }

        /// <summary>
        /// Runs Reset before any member is used, so no property starts out null.
        /// </summary>
        static Bootstrap()
        {
            Reset();
        }

        /// <summary>
        /// Overwrites every property with a delegate for the default type, which drops any
        /// substitutes. Each delegate makes a new instance per call, so sharing an instance is left
        /// to the caller.
        /// </summary>
        public static void Reset()
        {
            CreateMonitorApiCaller = delegate(MonitorEx impl, IMonitor publicMonitor)
            {
                return new MonitorApiCaller(impl, publicMonitor);
            };
            CreateCryptographyUtil = delegate
            {
                return new CryptographyUtil();
            };
            CreateFileSystem = delegate
            {
                return new FileSystem();
            };
            CreateEnvironmentInfo = delegate(IInternalLog internalLog)
            {
                return new EnvironmentInfo(internalLog);
            };
            CreateRichLogger = delegate(ILogger logger)
            {
                return new RichLogger(logger);
            };
            CreateArgumentChecker = delegate(IRichLogger richLogger)
            {
                return new ArgumentChecker(richLogger);
            };
            CreateRealTimeClock = delegate
            {
                return new RealTimeClock();
            };
            CreateInternalLog = delegate(IRealTimeClock clock)
            {
                return new InternalLog(clock);
            };
            CreateUniquenessTracker = delegate(IFileSystem filesystem, IInternalLog internalLog)
            {
                return new UniquenessTracker(filesystem, internalLog);
            };
            CreateLocalSettings = delegate(IFileSystem filesystem, IInternalLog internalLog)
            {
                return new LocalSettings(filesystem, internalLog);
            };
            CreateSessionData = delegate(ICryptographyUtil crypto, IRealTimeClock clock, IUniquenessTracker tracker)
            {
                return new SessionData(crypto, clock, tracker);
            };
            CreateDispatcher = delegate(
                ICryptographyUtil crypto, 
                IFileSystem filesystem, 
                IEnvironmentInfo environment, 
                IInternalLog internalLog, 
                ILocalSettings local, 
                IRichLogger richLogger, 
                ISessionData session,
                IRealTimeClock clock,
                IUniquenessTracker tracker)
            {
                return new Dispatcher(crypto, filesystem, environment, internalLog, local, richLogger, session, clock, tracker);
            };
            CreateAppAutoEvents = delegate(MonitorEx monitorEx)
            {
                return new AppAutoEvents(monitorEx);
            };
        }
    }
}
