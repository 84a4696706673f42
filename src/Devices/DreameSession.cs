using Newtonsoft.Json;

namespace SOLNOTEC.Devices {

    /// <summary>
    /// A signed-in account, saved as JSON across restarts. A missing or null
    /// string in the JSON leaves its default, empty.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class DreameSession {
        public string email = string.Empty;
        public string region = string.Empty;
        public string token = string.Empty;
        public string refresh = string.Empty;
        public long expires;                     // Unix seconds
        public string uid = string.Empty;
        public string tenant = string.Empty;
        public string lang = string.Empty;
        public string country = string.Empty;
        public string serverRegion = string.Empty;
    }
}
