/*
 * Defines the state a device class keeps for one appliance: a status enum, descriptors for
 * commands and modes, and an abstract base whose public fields a device class fills in and whose
 * five abstract set methods carry out the installer's actions. Callers read the fields directly,
 * so a device class must keep them current itself.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass {

    /// <summary>
    /// The first member, unknown, is the enum's zero value, so a new device's status starts as
    /// unknown until a device class sets it.
    /// </summary>
    public enum SOLNOTECApplianceStatus {
        unknown,
        offline,
        idle,
        running,
        paused,
        finished
    }

    public class SOLNOTECApplianceCommand {
        public string id = string.Empty;
        public string name = string.Empty;
        public bool enabled;
    }

    public class SOLNOTECApplianceMode {
        public string id = string.Empty;
        public string name = string.Empty;
        /// <summary>
        /// The selectable values of the mode; value holds the current one.
        /// </summary>
        public List<string> choices = new List<string>();
        public string value = string.Empty;
        public bool enabled;
    }

    /// <summary>
    /// An appliance: what it can run (programs, commands, modes), its state and its alerts.
    /// A device class fills the state in and carries out the actions.
    /// </summary>
    public abstract class SOLNOTECApplianceDevice : SOLNOTECBaseDevice {
        public string applianceType = string.Empty;
        public bool hasStart;
        public bool hasStop;
        public List<string> programs = new List<string>();
        public string program = string.Empty;
        public List<string> alerts = new List<string>();
        public List<SOLNOTECApplianceCommand> commands = new List<SOLNOTECApplianceCommand>();
        public List<SOLNOTECApplianceMode> modes = new List<SOLNOTECApplianceMode>();
        public string lastAlert = string.Empty;
        /// <summary>
        /// Stays DateTime.MinValue until a device class records an alert.
        /// </summary>
        public DateTime lastAlertTime;
        public SOLNOTECApplianceStatus status;
        public string statusText = string.Empty;
        public bool canStart;
        public bool canStop;
        public bool canControl;
        public List<string> details = new List<string>();

        /// <summary>
        /// Each action is left to the device class, which decides how to carry it out and how to
        /// report the result through the state fields.
        /// </summary>
        public abstract void setStart();
        public abstract void setStop();
        public abstract void setProgram(string name);
        public abstract void setCommand(string id);
        public abstract void setMode(string id, string choice);
    }
}
