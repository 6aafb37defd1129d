using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace Telerik.Analytics
{
    /// <summary>
    /// Contains a number of name/value pairs
    /// </summary>
    public sealed class Properties : IEnumerable
    {
        /// <summary>
        /// Initializes an empty Properties instance
        /// </summary>
        public Properties()
        {
        }

        /// <summary>
        /// Initializes the instance with a single entry
        /// </summary>
        /// <param name="name">Name of entry</param>
        /// <param name="value">Value of entry</param>
        public Properties(string name, string value)
        {
            Add(name, value);
        }

        /// <summary>
        /// Initializes the instance with the specified properties
        /// </summary>
        public Properties(IDictionary<string, string> properties)
        {
            foreach (var kv in properties)
            {
                Add(kv.Key, kv.Value);
            }
        }

        /// <summary>
        /// Returns an enumerator for the key-value pairs 
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return Items.GetEnumerator();
        }

         /// <summary>
        /// Adds or updates an entry with the specified name and value
        /// </summary>
        /// <param name="name">Name of entry</param>
        /// <param name="value">Value of entry</param>
        /// <returns>The instance itself</returns>
        public Properties Add(string name, string value)
        {
            Items[name ?? ""] = value;
            return this;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly Dictionary<string, string> Items = new Dictionary<string, string>();
    }
}
