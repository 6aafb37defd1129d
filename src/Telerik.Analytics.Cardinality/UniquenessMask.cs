/*
 * Combinable flags for the periods today, this week and this month; All is 1+2+4 = 7.
 */
using System;

namespace Telerik.Analytics.Cardinality
{
    [Flags]
    internal enum UniquenessMask  // for server-processed cardinality
    {
        None = 0,
        Today = 1,
        ThisWeek = 2,
        ThisMonth = 4,
        All = Today + ThisWeek + ThisMonth
    };



}
