/*
 * Settings and a filter preset that PresetStore saves as JSON; a preset names its link, category,
 * family and types by text, not by id.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LinkedElementSelector
{
    [DataContract]
    internal sealed class PluginSettings
    {
        [DataMember] public bool AddMode { get; set; }
        [DataMember] public bool Remember { get; set; } = true;
        [DataMember] public Preset Last { get; set; }
    }

    [DataContract]
    internal sealed class Preset
    {
        /// <summary>
        /// These defaults stay in place when the JSON omits the property, so Name and Types are not
        /// null in that case.
        /// </summary>
        [DataMember] public string Name { get; set; } = "";
        [DataMember] public string Link { get; set; }
        [DataMember] public string Category { get; set; }
        [DataMember] public string Family { get; set; }
        [DataMember] public List<string> Types { get; set; } = new List<string>();
        public override string ToString() { return Name; }
    }
}
