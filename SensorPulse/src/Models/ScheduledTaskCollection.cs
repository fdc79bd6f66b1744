/*
 * Data-contract wrapper around a list of scheduled task definitions; a constructed instance starts
 * with an empty list.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SensorPulse.Models
{
    [DataContract]
    internal sealed class ScheduledTaskCollection
    {
        [DataMember]
        public List<ScheduledTaskDefinition> Items { get; set; } = new List<ScheduledTaskDefinition>();
    }
}
