using System;

namespace SOLNOTEC.BaseClass {

    public delegate void sendString(string data);
    public delegate void sendException(string area, Exception ex);

    /// <summary>
    /// The identity and reachability of one device, with the delegates it reports through.
    /// </summary>
    public class SOLNOTECBaseDevice {
        public string ID { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string URL { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public bool isAvailable { get; set; }
        public DateTime lastSeen { get; set; }

        public Action<string> onConsole;
        public Action<string, Exception> onException;
    }

    /// <summary>
    /// A device whose buttons form a named list.
    /// </summary>
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice {
    }
}
