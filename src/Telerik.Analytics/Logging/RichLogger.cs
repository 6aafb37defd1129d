#define TK_INTL_NOX

using System;
using System.Diagnostics;
using CodeUtil = Telerik.Analytics.Utility.CodeUtil;
using Telerik.Analytics.Interfaces;
using DebugUtil = Telerik.Analytics.Utility.DebugUtil;

namespace Telerik.Analytics.Logging
{
	/// <summary>
	/// Allows logging with different logger using Composite pattern.
	/// Primarily for internal use.
	/// </summary>
	internal class RichLogger : IRichLogger, ILogger
	{
        public static readonly NullLogger StaticNullLogger = new NullLogger();
        public static readonly OutputLogger StaticOutputLogger = new OutputLogger();

		public RichLogger(ILogger logger)
		{
			Logger = logger;
		}

		public ILogger Logger
		{
			get;
			set;
		}

		public void LogInfo(string message)
		{
			Logger.LogInfo(message);
		}

		public void LogInfoF(string format, params object[] args)
		{
			LogInfo(string.Format(format, args));
		}

		public void LogError(string message)
		{
			Logger.LogError(message);
		}

		public void LogErrorF(string format, params object[] args)
		{
			LogError(string.Format(format, args));
		}
	}

	internal class NullLogger : ILogger
	{
		public void LogInfo(string message)
		{
		}

		public void LogError(string message)
		{
		}
	}

	internal class OutputLogger : ILogger
	{
		private const string LogPrefix = "Telerik Analytics Monitor";
		private readonly System.Reflection.MethodInfo _writeline;

		public OutputLogger()
		{
			try
			{
				// Note: can't use generic Debug type here as this exists as such on WP7 and 
				// we don't want ANY dependency against it outside the reflected code
				_writeline = typeof(Debug).GetMethod("WriteLine", new System.Type[] { typeof(string) });
			}
			catch
			{
				_writeline = null;
			}
		}

		public void LogInfo(string message)
		{
			WriteLine(string.Format("{0}: {1}", LogPrefix, message));
		}

		public void LogError(string message)
		{
			WriteLine(string.Format("{0} ***** ERROR *****: {1}", LogPrefix, message));
		}

		private void WriteLine(string s)
		{
			CodeUtil.SafeAction(() =>
			                    	{
			                    		if (_writeline != null)
			                    		_writeline.Invoke(null, new object[] {s});
			                    	});
		}
	}
}
