using System;

namespace Telerik.Analytics.Utility
{
    internal static class CodeUtil
    {
        public delegate TResult Func<TResult>();
        public delegate TResult Func<T, TResult>(T arg);

        // Evaluates the expression, returning the default value if it throws
        public static T SafeExpr<T>(Func<T> expr, T defaultValue)
        {
            try
            {
                return expr();
            }
            catch
            {
                return defaultValue;
            }
        }

        // Runs the action, ignoring anything it throws
        public static void SafeAction(Action action)
        {
            try
            {
                action();
            }
            catch
            {
            }
        }
    }
}
