/*
 * Hooks process-wide .NET events so the monitor records unhandled exceptions, ends its session
 * when the process or a Windows Forms application exits, and suspends or resumes the session on
 * power-mode changes. Start subscribes and Stop unsubscribes the same handlers; the exception
 * handlers are attached only when the settings ask for them. The Windows Forms Application events
 * are reached through ReflectionEvent by assembly id, type name and event name. Every termination
 * path goes through TerminateMonitorNow.
 */
using System;
using System.Threading;
using Microsoft.Win32;
using Telerik.Analytics.Core;
using Telerik.Analytics.Interfaces;
using Telerik.Analytics.Utility;

namespace Telerik.Analytics.Helpers
{

    // This class registers and unregisters event handlers with System.AppDomain, System.Windows.Forms.Application and Microsoft.Win32.SystemEvents for selected global standard .NET events. 
    // These are events that fire during termination of the program, even abnormal.
    internal class AppAutoEvents : IAppAutoEvents
    {
        readonly MonitorEx _monitor;
        /// <summary>
        /// Captured at Start so Stop removes the exception handlers only if Start added them.
        /// </summary>
        bool _autoTrackUnhandledExceptions;

        public AppAutoEvents(MonitorEx monitor)
        {
            _monitor = monitor;
        }

        public void Start(MonitorSettings settings)
        {
            _autoTrackUnhandledExceptions = settings.AutoTrackUnhandledExceptions;
            if (_autoTrackUnhandledExceptions)
            {
                AppDomain.CurrentDomain.UnhandledException += CurrentDomainUnhandledException_EventHandler;

                // Stop passes a new delegate with the same target and method, which .NET delegate
                // equality treats as the same handler.
                _threadException.AddEventHandler(this, new ThreadExceptionEventHandler(ThreadException_EventHandler));
            }

            AppDomain.CurrentDomain.ProcessExit += ProcessExited_EventHandler;
            _applicationExit.AddEventHandler(this, new EventHandler(ApplicationExit_EventHandler));

            SystemEvents.PowerModeChanged += SystemEventsPowerModeChanged_EventHandler;
        }

        public void Stop()
        {
            if (_autoTrackUnhandledExceptions)
            {
                AppDomain.CurrentDomain.UnhandledException -= CurrentDomainUnhandledException_EventHandler;
                _threadException.RemoveEventHandler(this, new ThreadExceptionEventHandler(ThreadException_EventHandler));
            }

            AppDomain.CurrentDomain.ProcessExit -= ProcessExited_EventHandler;
            _applicationExit.RemoveEventHandler(this, new EventHandler(ApplicationExit_EventHandler));

            SystemEvents.PowerModeChanged -= SystemEventsPowerModeChanged_EventHandler;
        }


        void CurrentDomainUnhandledException_EventHandler(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception; then the cast yields null and null is
            // tracked.
            UnhandledException_EventHandler(e.ExceptionObject as Exception);
        }
        void UnhandledException_EventHandler(Exception ex)
        {
            _monitor.TrackException(ex, "CurrentDomain.UnhandledException");
            // After tracking, the session is stopped just as for an exit.
            TerminateMonitorNow("UnhandledException");
        }


        /// <summary>
        /// Unlike the domain-level handler, this only tracks and leaves the session running.
        /// </summary>
        void ThreadException_EventHandler(object sender, ThreadExceptionEventArgs e)
        {
            Exception ex = e.Exception;
            _monitor.TrackException(ex, "ThreadException");
        }

        void ProcessExited_EventHandler(object sender, EventArgs e)
        {
            TerminateMonitorNow("ProcessExit");
        }

        void ApplicationExit_EventHandler(object sender, EventArgs e)
        {
            TerminateMonitorNow("ApplicationExit");
        }

        void SystemEventsPowerModeChanged_EventHandler(object sender, PowerModeChangedEventArgs e)
        {
            // StatusChange, and any other mode, leaves the session unchanged.
            switch (e.Mode)
            {
                case PowerModes.Suspend:
                    _monitor.SessionSuspend();
                    break;
                case PowerModes.Resume:
                    _monitor.SessionResume();
                    break;
                case PowerModes.StatusChange:
                    break;
            }
        }




        // Attempt to do as much graceful termination as possible within the unblocked time
        void TerminateMonitorNow(string stopEventName)
        {
            CodeUtil.SafeAction(() =>
                {
                    // Skips the stop entirely when the monitor isn't started.
                    if (!_monitor.IsStarted)
                        return;
                    // Zero timeout; the event name records which trigger ended the session.
                    _monitor.SessionStop(TimeSpan.Zero, stopEventName);
                });
        }

        /// <summary>
        /// Resolved by reflection from the Windows Forms Application type, as is _applicationExit
        /// below.
        /// </summary>
        readonly ReflectionEvent _threadException = new ReflectionEvent(ReflectionEvent.AssemblyId.SystemWindowsForms, "Application", "ThreadException");

        readonly ReflectionEvent _applicationExit = new ReflectionEvent(ReflectionEvent.AssemblyId.SystemWindowsForms, "Application", "ApplicationExit");
    }
}
