/*
 * Logger wrapping a replaceable inner ILogger, adding format-string info and error methods.
 */
namespace Telerik.Analytics.Interfaces
{
    internal interface IRichLogger : ILogger
    {
        ILogger Logger { get; set; }        
        void LogInfoF(string format, params object[] args);
        void LogErrorF(string format, params object[] args);
    }
}
