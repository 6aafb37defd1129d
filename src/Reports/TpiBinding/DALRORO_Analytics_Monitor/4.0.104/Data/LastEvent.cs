/*
 * Optional record of the last event's name and time; a null Name means there is none.
 */
namespace Telerik.Analytics.Data
{
    internal struct LastEvent
    {
        public string Name { get; set; }
        public Timestamp Time { get; set; }

        public bool Exists
        {
            get { return Name != null; }
        }

        public void Clear()
        {
            Name = null;
        }
    }
}
