/*
 * Track maps a key to UniquenessMask flags; tracker state can be saved to disk.
 */
using Telerik.Analytics.Cardinality;

namespace Telerik.Analytics.Interfaces
{
    internal interface IUniquenessTracker
    {
        void Start();
        void Stop();
        void SaveToDisk();
        UniquenessMask Track(string key);
    }
}
