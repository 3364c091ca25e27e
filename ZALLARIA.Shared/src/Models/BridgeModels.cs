using System.Collections.Generic;
using Newtonsoft.Json;

namespace ZALLARIA.Shared.Models
{
    /// <summary>
    /// Standard response format returned by a plugin
    /// </summary>
    public class BridgeResponse
    {
        [JsonProperty("result")]
        public object Result { get; set; }

        [JsonProperty("connected")]
        public bool Connected { get; set; }

        [JsonProperty("action")]
        public string Action { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("retryable")]
        public bool Retryable { get; set; }

        /// <summary>
        /// Success always marks the plugin as connected and leaves Error null.
        /// </summary>
        public static BridgeResponse Success(object result, string action)
        {
            return new BridgeResponse { Result = result, Connected = true, Action = action };
        }

        /// <summary>
        /// Connected defaults to true, so callers must pass false explicitly to report a lost
        /// connection.
        /// </summary>
        public static BridgeResponse Failure(string error, bool connected = true, bool retryable = false)
        {
            return new BridgeResponse { Error = error, Connected = connected, Retryable = retryable };
        }
    }

    /// <summary>
    /// Body a plugin's POST /execute takes: the action and its parameters.
    /// </summary>
    public class ExecuteRequest
    {
        [JsonProperty("action")]
        public string Action { get; set; }

        [JsonProperty("parameters")]
        public Dictionary<string, object> Parameters { get; set; }
    }

    /// <summary>
    /// Body of the Bridge's POST /bridge/execute: the target plugin ("revit" or "navisworks"),
    /// the action and its parameters.
    /// </summary>
    public class BridgeRequest
    {
        [JsonProperty("target")]
        public string Target { get; set; }

        [JsonProperty("action")]
        public string Action { get; set; }

        [JsonProperty("parameters")]
        public Dictionary<string, object> Parameters { get; set; }
    }

    /// <summary>
    /// Registration data describing a plugin
    /// </summary>
    public class PluginRegistration
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("port")]
        public int Port { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        /// <summary>
        /// Serialized as bridge_version, separate from the plugin's own version.
        /// </summary>
        [JsonProperty("bridge_version")]
        public string BridgeVersion { get; set; }
    }
}
