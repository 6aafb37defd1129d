/*
 * Sequence number and millisecond time written as one JSON string "seq:ms".
 */
using Telerik.Analytics.Json;

namespace Telerik.Analytics.Data
{
    internal struct Timestamp : IJsonSerializable
    {
        readonly int _sequenceNumber;
        readonly long _timeInMilliSec;

        public Timestamp(int sequenceNumber, long timeInMilliSec)
        {
            _sequenceNumber = sequenceNumber;
            _timeInMilliSec = timeInMilliSec;
        }

        public void JsonSerialize(JsonSerializer json)
        {
            // Example: sequence 3 at 1500 ms becomes the value "3:1500".
            var raw = string.Format("{0}:{1}", _sequenceNumber, _timeInMilliSec);
            json.AddValue(raw);
        }
    }
}
