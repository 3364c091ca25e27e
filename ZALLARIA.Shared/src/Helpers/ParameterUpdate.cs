using Newtonsoft.Json;

namespace ZALLARIA.Shared.Helpers
{
    /// <summary>
    /// One parameter write of an "updates" list: the element, the parameter, the value and its unit.
    /// </summary>
    public class ParameterUpdate
    {
        [JsonProperty("element_id")]
        public string ElementId { get; set; }

        [JsonProperty("parameter_name")]
        public string ParameterName { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }

        [JsonProperty("unit")]
        public string Unit { get; set; }
    }
}
