using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices {

    /// <summary>
    /// One cloud reply: the JSON (null when refused or unreadable) and what it says.
    /// </summary>
    public class DreameReply {
        public JObject json;
        public string error = string.Empty;
        public bool answered;
        public int status;
        public string code = string.Empty;
        public string msg = string.Empty;
        public bool success;
        public bool auth;
    }
}
