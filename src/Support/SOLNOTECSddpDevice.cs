/*
 * Wraps one discovery reply together with its sender address and reads named header values out of
 * the reply text on demand. Each header property calls Header with its own name, so the reply is
 * searched again on every access.
 */
using System.Text.RegularExpressions;

namespace SOLNOTEC.Support {
    public class SOLNOTECSddpDevice {
        private string addressValue;
        private string replyValue;
        public SOLNOTECSddpDevice(string address, string reply) {
            setAddress(address);
            setReply(reply ?? string.Empty);
        }

        public string Address => addressValue;

        private void setAddress(string value) {
            addressValue = value;
        }

        public string Reply => replyValue;

        private void setReply(string value) {
            replyValue = value;
        }

        public string Type => Header(ae.lb(101848582));

        public string Manufacturer => Header(ae.lb(101848601));

        public string Model => Header(ae.lb(101848804));

        public string Driver => Header(ae.lb(101848824));

        public string Host => Header(ae.lb(101848781));

        public string PrimaryProxy => Header(ae.lb(101848768));

        /// <summary>
        /// The name is escaped so it matches literally, ignoring case. A missing header gives an
        /// empty string rather than null, so callers can call Contains on the result.
        /// </summary>
        public string Header(string name) {
            Match match = Regex.Match(Reply, ae.lb(101890608) + Regex.Escape(name) + ae.lb(101848748), RegexOptions.IgnoreCase | RegexOptions.Multiline);
            if (!match.Success) {
                return string.Empty;
            }

            return match.Groups[1].Value.Trim();
        }
    }
}
