namespace SOLNOTEC.Devices {

    /// <summary>
    /// One robot on the account, as the cloud's device list describes it.
    /// </summary>
    public class DreameRobotInfo {
        public string did = string.Empty;
        public string model = string.Empty;
        public string displayName = string.Empty;
        public string name = string.Empty;
        public string mac = string.Empty;
        public string serial = string.Empty;
        public string host = string.Empty;
        public string owner = string.Empty;

        /// <summary>
        /// The model's last dot-separated part ("r2228" of "dreame.vacuum.r2228").
        /// </summary>
        public string code {
            get { return model.Substring(model.LastIndexOf('.') + 1); }
        }
    }
}
