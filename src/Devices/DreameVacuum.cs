/*
 * Models a Dreame robot vacuum as a SOLNOTEC appliance: cloud property reports come in through
 * apply as "siid.piid" pairs, are folded into private fields under the cSync lock, and
 * calculateState turns those fields into status, status text, enabled commands and modes, and
 * detail lines. Start, stop, commands and mode changes go out through the send delegate as
 * "action" or "set_properties" requests carrying the robot's did. Room lists from applyRooms
 * become the selectable programs, and setStart turns the chosen program into a room-cleaning
 * request. A newly reported error sets lastAlert inside the lock and is raised through onAlert
 * only after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices {

    /// <summary>
    /// Every mutating entry point takes cSync before touching the fields, and calculateState is
    /// always called inside that lock, so derived flags never mix old and new readings.
    /// </summary>
    public class DreameVacuum : SOLNOTECApplianceDevice {

        // MARK: Constants

        public const string cWholeHome = "Whole Home";
        /// <summary>
        /// Mode ids: suction is offered from construction, while water is appended to modes only
        /// once a positive water level has been reported.
        /// </summary>
        public const string cSuction = "suction";
        public const string cWater = "water";
        /// <summary>
        /// Command ids, each matched in setCommand to one action call and in calculateState to its
        /// enabled rule.
        /// </summary>
        public const string cPause = "pause";
        public const string cResume = "resume";
        public const string cDock = "dock";
        public const string cLocate = "locate";
        /// <summary>
        /// Fallback alert text for any error code missing from cErrors; it is appended to alerts so
        /// it can be listed like the named ones.
        /// </summary>
        public const string cOtherError = "Other Error";

        // MARK: State

        private readonly object cSync = new object();

        /// <summary>
        /// Set only through storeInfo; its did addresses every request that send carries.
        /// </summary>
        private DreameRobotInfo cInfo;

        /// <summary>
        /// Room name to room number, compared case-insensitively, so "kitchen" and "Kitchen" count
        /// as the same name when applyRooms checks for duplicates.
        /// </summary>
        private readonly Dictionary<string, int> cRooms = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by the fixed names "Main Brush", "Side Brush" and "Filter"; entries are only added
        /// or overwritten, never removed, and each one becomes a detail line.
        /// </summary>
        private readonly Dictionary<string, int> cConsumables = new Dictionary<string, int>();
        private int cBattery;
        private int cState;            // (siid 2, piid 1)
        private int cTask;             // (siid 4, piid 1)
        private int cTaskStatus;       // (siid 4, piid 7)
        private int cCharging;         // (siid 3, piid 2)
        /// <summary>
        /// Also serves as the last-reported code: apply raises an alert only when an incoming code
        /// differs from this one.
        /// </summary>
        private int cError;            // (siid 2, piid 2) — 0 when clear
        /// <summary>
        /// Nullable so that "never reported" can be told apart from level 0; setStart falls back to
        /// defaults when these are null.
        /// </summary>
        private int? cSuctionLevel;    // (siid 4, piid 4)
        private int? cWaterLevel;      // (siid 4, piid 5)
        /// <summary>
        /// Set once a running state is seen, so a later rest state reports finished instead of
        /// idle; only setStart clears it, and only when not resuming.
        /// </summary>
        private bool cLatch;

        /// <summary>
        /// Sends a request to the cloud: the method name and its JSON parameters.
        /// Returns the error description, "" when the call went through.
        /// </summary>
        public Func<string, JToken, string> send;

        /// <summary>
        /// Raised once for each newly reported error with its text, after it has
        /// been set as lastAlert. A cleared error lets the same code fire again.
        /// </summary>
        public Action<DreameVacuum, string> onAlert;

        /// <summary>
        /// The siid/piid pairs that apply decodes into state fields, in the same order as their
        /// siid numbers.
        /// </summary>
        public static readonly int[][] stateProps = new int[][] { new int[] { 2, 1 }, new int[] { 2, 2 }, new int[] { 3, 1 }, new int[] { 3, 2 }, new int[] { 4, 1 }, new int[] { 4, 4 }, new int[] { 4, 5 }, new int[] { 4, 7 } };
        /// <summary>
        /// The siid/piid pairs that apply stores as consumable readings: main brush, side brush and
        /// filter.
        /// </summary>
        public static readonly int[][] lifeProps = new int[][] { new int[] { 9, 2 }, new int[] { 10, 2 }, new int[] { 11, 1 } };

        /// <summary>
        /// Indexed by the suction level number, so level 2 reads as "Strong"; setMode sends the
        /// index of the chosen name.
        /// </summary>
        private static readonly string[] cSuctionLevels = new string[] { "Quiet", "Standard", "Strong", "Turbo" };
        /// <summary>
        /// Index 0 is left empty so that level 0 shows no water text and cannot be chosen; only Low
        /// through High (1 to 3) are offered.
        /// </summary>
        private static readonly string[] cWaterLevels = new string[] { string.Empty, "Low", "Medium", "High" };
        /// <summary>
        /// State codes (cState) that calculateState treats as paused, checked before the running
        /// and task tests.
        /// </summary>
        private static readonly int[] cPausedStates = new int[] { 3, 21, 36, 102, 106, 108, 115 };
        /// <summary>
        /// Task status codes (cTaskStatus) that also count as paused, whatever cState holds.
        /// </summary>
        private static readonly int[] cPausedTasks = new int[] { 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18 };

        /// <summary>
        /// Several codes share one text, so the constructor takes Distinct values to build the
        /// alert list without repeats.
        /// </summary>
        private static readonly Dictionary<int, string> cErrors = new Dictionary<int, string>() {
            { 1, "Wheel lifted" },
            { 2, "Cliff sensor error" },
            { 3, "Bumper stuck" },
            { 4, "Robot tilted" },
            { 5, "Bumper stuck" },
            { 6, "Wheel lifted" },
            { 7, "Optical flow sensor error" },
            { 8, "Dust bin not installed" },
            { 9, "Water tank not installed" },
            { 10, "Water tank empty" },
            { 11, "Dust bin full" },
            { 12, "Main brush jammed" },
            { 13, "Side brush jammed" },
            { 14, "Fan error" },
            { 15, "Left wheel error" },
            { 16, "Right wheel error" },
            { 17, "Robot stuck" },
            { 18, "Robot stuck" },
            { 19, "Charging station not found" },
            { 20, "Low battery" },
            { 21, "Charging error" },
            { 22, "Battery level error" },
            { 23, "Heartbeat error" },
            { 24, "Camera blocked" },
            { 25, "Camera error" },
            { 26, "Optical sensor blocked" },
            { 27, "Infrared sensor blocked" },
            { 28, "Charging station without power" },
            { 29, "Battery error" },
            { 30, "Fan speed error" },
            { 48, "Laser distance sensor error" },
            { 49, "Laser distance sensor bumper stuck" },
            { 51, "Filter blocked" },
            { 54, "Edge sensor error" },
            { 55, "Carpet detected" },
            { 56, "Laser sensor blocked" },
            { 58, "Ultrasonic sensor error" },
            { 59, "No-go zone detected" },
            { 61, "Route blocked" },
            { 65, "Restricted area detected" },
            { 68, "Remove the mop" },
            { 69, "Mop removed" },
            { 74, "Mop pad stopped rotating" },
            { 75, "Mop pad error" },
            { 76, "Dirty water tank full" },
            { 78, "Clean water tank empty" },
            { 79, "Clean water tank not installed" },
            { 80, "Robot stuck" },
            { 82, "Dirty water tank not installed" },
            { 85, "Water hose error" },
            { 86, "Drainage error" },
            { 88, "Base station error" },
            { 89, "Self-cleaning tray error" },
            { 91, "Mop washing error" },
            { 99, "Station error" },
            { 101, "Dust bin full" },
            { 102, "Dust bag missing" },
            { 105, "Dust bag full" },
            { 106, "Dirty water tank full" },
            { 107, "Auto-empty error" },
            { 117, "Detergent low" },
            { 121, "Detergent empty" },
            { 123, "Water supply error" },
            { 125, "Station drainage blocked" },
            { 126, "Mop holder error" },
            { 128, "Mop lift error" },
            { 129, "Side brush lift error" },
            { 200, "Station offline" },
            { 215, "Mop pad stopped rotating" },
            { 226, "Auto water refill error" },
            { 227, "Auto water drain error" },
            { 228, "Water level sensor error" },
            { 1000, "Station maintenance required" }
        };

        /// <summary>
        /// Starts unavailable, so the closing calculateState reports offline until setOnline or a
        /// first apply marks the robot reachable.
        /// </summary>
        public DreameVacuum(DreameRobotInfo info) {
            storeInfo(info);
            ID = info.did;
            Name = info.name;
            Manufacturer = "Dreame";
            // With displayName "X20" and code "r2" the model reads "X20 (r2)"; an empty
            // displayName falls back to the raw model string.
            Model = info.displayName.Length > 0 ? info.displayName + " (" + info.code + ")" : info.model;
            // Without a serial number the device id stands in as the serial.
            SerialNumber = info.serial.Length > 0 ? info.serial : info.did;
            applianceType = "Robot Vacuum";
            isAvailable = false;
            hasStart = true;
            hasStop = true;
            programs = new List<string>() { cWholeHome };
            program = cWholeHome;
            // One entry per distinct error text plus cOtherError, so every alert that apply can
            // set is listed here.
            alerts = cErrors.Values.Distinct().ToList();
            alerts.Add(cOtherError);
            commands = new List<SOLNOTECApplianceCommand>() {
                new SOLNOTECApplianceCommand() { id = cPause, name = "Pause" },
                new SOLNOTECApplianceCommand() { id = cResume, name = "Resume" },
                new SOLNOTECApplianceCommand() { id = cDock, name = "Dock" },
                new SOLNOTECApplianceCommand() { id = cLocate, name = "Locate" }
            };
            // Only suction at first; the water mode is added by apply when the robot reports a
            // positive water level.
            modes = new List<SOLNOTECApplianceMode>() {
                new SOLNOTECApplianceMode() { id = cSuction, name = "Suction", choices = cSuctionLevels.ToList() }
            };
            calculateState();
        }

        // MARK: Info

        public DreameRobotInfo info {
            get { return cInfo; }
        }

        private void storeInfo(DreameRobotInfo b) {
            cInfo = b;
        }

        // MARK: Battery
        public int battery {
            // Zero until a "3.1" report arrives; calculateState leaves out the battery line while
            // it is zero.
            get { return cBattery; }
        }
        private void setBattery(int b) {
            cBattery = b;
        }

        // the Dreame error code now to surface — 0 when clear
        public int error { get { return cError; } }

        // MARK: Set

        /// <summary>
        /// Replaces the robot info and takes over its name when it has one.
        /// </summary>
        public void setInfo(DreameRobotInfo fresh) {
            // Logged before the lock is taken.
            onConsole?.Invoke("DreameVacuum " + Name + " info");
            lock (cSync) {
                storeInfo(fresh);
                // An empty name in the new info keeps the current Name rather than blanking it.
                if (fresh.name.Length > 0) {
                    Name = fresh.name;
                }
            }
        }

        /// <summary>
        /// Marks the robot reachable or not and recomputes its state.
        /// </summary>
        public void setOnline(bool online) {
            onConsole?.Invoke(string.Format("{0} online={1}", Name, online));
            lock (cSync) {
                // Taking the robot offline makes calculateState disable every command and mode and
                // clear canStart and canStop.
                isAvailable = online;
                calculateState();
            }
        }

        /// <summary>
        /// Folds a property map ("siid.piid" -> JToken) into the object.
        /// Returns true when the visible state changed.
        /// </summary>
        public bool apply(Dictionary<string, JToken> values) {
            // A null map is logged as empty and then returns false below without taking the lock.
            onConsole?.Invoke("DreameVacuum " + Name + " apply=" + (values == null ? string.Empty : string.Join(", ", values.Select(b => b.Key + "=" + b.Value))));
            if (values == null || values.Count == 0) {
                return false;
            }
            // alert carries a new error text out of the lock so onAlert can be raised after the
            // lock is released.
            string before, alert = null;
            int? value;
            bool changed;
            lock (cSync) {
                // The ToString snapshot before and after the fold is how apply decides whether
                // anything visible changed.
                before = ToString();
                try {
                    foreach (KeyValuePair<string, JToken> b in values) {
                        // A value that reads as null leaves the field's previous value in place,
                        // except for the error code, which then counts as cleared.
                        value = DreameText.num(b.Value);
                        switch (b.Key) {
                        case "2.1":
                            cState = value ?? cState;
                            break;

                        case "2.2":
                            // A null error value counts as 0, so a missing value clears the error
                            // and lets the same code alert again later.
                            int error = value ?? 0;
                            if (error == cError) {
                                break;                                 // already reported
                            }
                            cError = error;
                            if (error != 0) {
                                string named;
                                // Code 8 gives "Dust bin not installed"; a code not in cErrors,
                                // such as 999, gives cOtherError.
                                alert = cErrors.TryGetValue(error, out named) ? named : cOtherError;
                                lastAlert = alert;
                                lastAlertTime = DateTime.Now;
                            }
                            break;

                        case "3.1":
                            // Goes through setBattery; a null value keeps the current battery
                            // reading.
                            setBattery(value ?? battery);
                            break;

                        case "3.2":
                            cCharging = value ?? cCharging;
                            break;

                        case "4.1":
                            cTask = value ?? cTask;
                            break;

                        case "4.7":
                            cTaskStatus = value ?? cTaskStatus;
                            break;

                        case "4.4":
                            cSuctionLevel = value ?? cSuctionLevel;
                            break;

                        case "4.5":
                            cWaterLevel = value ?? cWaterLevel;
                            // The water mode is appended the first time a positive level arrives,
                            // and the Any check keeps it from being added twice.
                            if (cWaterLevel > 0 && !modes.Any(m => m.id == cWater)) {
                                // The mode offers cWaterLevels without its empty first entry, so
                                // the choices are Low, Medium and High.
                                modes = modes.Concat(new SOLNOTECApplianceMode[] { new SOLNOTECApplianceMode() { id = cWater, name = "Water Level", choices = cWaterLevels.Skip(1).ToList() } }).ToList();
                            }
                            break;

                        case "9.2":
                            if (value.HasValue) {
                                // Consumable readings are kept only when a number could be read;
                                // nothing clears an existing entry.
                                cConsumables["Main Brush"] = value.Value;
                            }
                            break;

                        case "10.2":
                            if (value.HasValue) {
                                cConsumables["Side Brush"] = value.Value;
                            }
                            break;

                        case "11.1":
                            if (value.HasValue) {
                                cConsumables["Filter"] = value.Value;
                            }
                            break;

                        // Unlisted keys are ignored, though the reply still counts as proof the
                        // robot is reachable below.
                        default:
                            break;
                        }
                    }
                    lastSeen = DateTime.Now;
                    isAvailable = true;                    // any reply proves the robot is reachable
                    calculateState(); 
                } catch (Exception e) {
                    // A failure is reported, not rethrown; changed is still computed from whatever
                    // fields were updated before the throw.
                    onException?.Invoke("cDreameVacuum.apply", e);
                }
                changed = ToString() != before;
            }
            // Raised outside the lock so a handler can call back into this object without
            // deadlocking on cSync.
            if (alert != null) {
                onAlert?.Invoke(this, alert);
            }
            return changed;
        }

        /// <summary>
        /// Decodes a property stream — [{"siid":…,"piid":…,"value":…}, …] — skipping
        /// elements without a "value", and applies it.
        /// </summary>
        public bool apply(JArray changes) {
            onConsole?.Invoke(string.Format("{0} apply={1} changes", Name, (changes == null ? 0 : changes.Count)));
            Dictionary<string, JToken> values = new Dictionary<string, JToken>();
            // A null array is treated as empty, which makes the inner apply return false.
            foreach (JToken b in (changes ?? new JArray())) {
                if (b["value"] == null) {
                    continue;
                }
                // Keys are built as "siid.piid", such as "4.4"; when two entries share a key, the
                // later one wins.
                values[DreameText.str(b["siid"]) + "." + DreameText.str(b["piid"])] = b["value"];
            }
            return apply(values);
        }

        /// <summary>
        /// Replaces the map rooms offered as programs. Duplicate names get the
        /// room number appended.
        /// </summary>
        public void applyRooms(List<Tuple<int, string>> rooms) {
            // rooms must not be null; Count is read before any check.
            onConsole?.Invoke(string.Format("{0} rooms={1}", Name, rooms.Count));
            lock (cSync) {
                cRooms.Clear();
                string name;
                foreach (Tuple<int, string> b in rooms) {
                    name = b.Item2;
                    // With ("Kitchen", 4) followed by ("Kitchen", 7), the second room is stored as
                    // "Kitchen 7".
                    if (cRooms.ContainsKey(name)) {
                        name = string.Format("{0} {1}", name, b.Item1);
                    }
                    cRooms[name] = b.Item1;
                }
                // "Whole Home" stays first and the rooms follow in name order.
                programs = new List<string>() { cWholeHome };
                programs.AddRange(cRooms.Keys.OrderBy(b => b));
                // A chosen room that has vanished from the new map falls back to the whole home.
                if (!programs.Contains(program)) {
                    program = cWholeHome;
                }
            }
        }

        // MARK: Computed Properties

        /// <summary>
        /// The display name of a robot state (siid 2, piid 1).
        /// </summary>
        private static string code(int b) {
            // Several codes share one label, such as 1 and 15 for "Sweeping"; calculateState uses
            // the code numbers, not these labels, to classify states.
            switch (b) {
                case 1: return "Sweeping";
                case 2: return "Idle";
                case 3: return "Paused";
                case 4: return "Error";
                case 5: return "Paused";
                case 6: return "Robot Full";
                case 7: return "Cleaning";
                case 8: return "Returning";
                case 9: return "Docking";
                case 10: return "Washing Mop";
                case 11: return "Mopping";
                case 12: return "Drying";
                case 13: return "Finished";
                case 14: return "Sleeping";
                case 15: return "Sweeping";
                case 16: return "Charging";
                case 17: return "Updating";
                case 18: return "Updating";
                case 19: return "Occupied";
                case 20: return "Occupied";
                case 21: return "Mopping Spill";
                case 22: return "Drying";
                case 23: return "Resume";
                case 24: return "Robot Full";
                case 25: return "Locating";
                case 26: return "Locating";
                case 27: return "Foaming";
                case 28: return "Foaming";
                case 29: return "Hot Drying";
                case 30: return "Meeting";
                case 31: return "Returning to Wash";
                case 32:
                case 33: return "Map Scanning";
                case 34: return "Spot Cleaning";
                case 35: return "Self-Wash Base Cleaning";
                case 38: return "Smart Drying";
                case 101: return "Zone Cleaning";
                case 103: return "Mopping Spill";
                case 105: return "Room Drying";
                case 107: return "Room Cleaning";
                case 116: return "Smart Drying";
                case 121: return "Blur Drying";
                case 122: return "Meeting Clean";
                // Unknown positive codes read as "State 42"; zero or negative gives an empty
                // label, which calculateState takes to mean nothing has been observed yet.
                default: return b > 0 ? string.Format("State {0}", b) : string.Empty;
            }
        }

        private void calculateState() {
            string detail = code(cState);
            // States counted as actively cleaning; only these enable Pause and set cLatch.
            bool running = cState == 1 || cState == 7 || cState == 12 || cState == 15 || cState == 25 || cState == 27 || cState == 38 || cState == 101 || cState == 107;
            // States that count as running for status but are not cleaning, so Pause stays
            // disabled and cLatch is not set.
            bool task = cState == 5 || cState == 10 || cState == 11 || cState == 17 || cState == 18 || cState == 28 || cState == 31 || cState == 121 || cState == 122;
            bool pause = cPausedStates.Contains(cState) || cPausedTasks.Contains(cTaskStatus);

            // The task code overrides the label only while running, so a rest state keeps its own
            // label.
            if (running && cTask == 18) {
                detail = "Drying and Sanitizing";
            } else if (running && cTask == 19) {
                detail = "Cleaning";
            }

            // The status text uses "Error N" for unknown codes, while apply's alert uses
            // cOtherError for the same case.
            string failure = cError != 0 ? (cErrors.TryGetValue(cError, out string named) ? named : string.Format("Error {0}", cError)) : string.Empty;

            // Checked in priority order: offline beats paused, paused beats running, and a latched
            // cycle reports finished before idle or unknown are considered.
            if (!isAvailable) {
                status = SOLNOTECApplianceStatus.offline;
            } else if (pause) {
                status = SOLNOTECApplianceStatus.paused;
                // Every paused case shows the single "Paused" label, whatever the actual state
                // code was.
                detail = code(3);
            } else if (running || task) {
                status = SOLNOTECApplianceStatus.running;
                cLatch |= running;
            } else if (cLatch) {
                // a cleaning cycle just ran and the robot has come to rest
                status = SOLNOTECApplianceStatus.finished;
            } else if (detail.Length == 0) {
                status = SOLNOTECApplianceStatus.unknown;                     // nothing observed yet
            } else {
                status = SOLNOTECApplianceStatus.idle;
            }

            // Detail "Sweeping" with error 1 reads "Sweeping. Wheel lifted"; when the detail is
            // "Error" or empty, only the failure text is shown.
            statusText = failure.Length > 0 ? (detail.Length > 0 && detail != code(4) ? detail + ". " + failure : failure) : detail;

            canStart = isAvailable && status != SOLNOTECApplianceStatus.running;
            // Stop is offered while running or paused, start whenever not running, and both need
            // the robot online.
            canStop = isAvailable && (status == SOLNOTECApplianceStatus.running || status == SOLNOTECApplianceStatus.paused);
            canControl = isAvailable;

            foreach (SOLNOTECApplianceCommand b in commands) {
                switch (b.id) {
                case cPause:
                    // Pause needs an active cleaning state: a running status that comes from a
                    // task state alone leaves it disabled.
                    b.enabled = status == SOLNOTECApplianceStatus.running & running;
                    break;

                case cResume:
                    b.enabled = status == SOLNOTECApplianceStatus.paused;
                    break;

                default:
                    b.enabled = isAvailable;
                    break;
                }
            }

            foreach (SOLNOTECApplianceMode b in modes) {
                if (b.id == cSuction) {
                    // Null or out-of-range levels read as empty; level 3 reads "Turbo".
                    b.value = cSuctionLevel >= 0 && cSuctionLevel < cSuctionLevels.Length ? cSuctionLevels[cSuctionLevel.Value] : string.Empty;
                }
                if (b.id == cWater) {
                    // Level 0 or null shows empty because index 0 is the blank entry.
                    b.value = cWaterLevel > 0 && cWaterLevel < cWaterLevels.Length ? cWaterLevels[cWaterLevel.Value] : string.Empty;
                }
                b.enabled = isAvailable;
            }

            List<string> lines = new List<string>();
            // Lines are rebuilt on each call, so they always match the current fields; the model
            // line is always last.
            if (battery > 0) {
                lines.Add(string.Format("{0}% battery", battery));
            }
            foreach (KeyValuePair<string, int> b in cConsumables) {
                lines.Add(string.Format("{0} — {1}", b.Key, b.Value));
            }
            lines.Add("model — " + Model);
            details = lines;
        }

        /// <summary>
        /// Resumes when paused and cleans the whole home when no room is chosen;
        /// otherwise cleans the chosen room with the current suction and water levels.
        /// </summary>
        public override void setStart() {
            // Reads status and the rooms under the lock, then sends outside it so a slow cloud
            // call does not hold cSync.
            onConsole?.Invoke("DreameVacuum " + Name + " setStart program=" + program);
            bool pause;
            JArray selects;
            bool hasRoom;
            int room, suction, water;

            lock (cSync) {
                pause = status == SOLNOTECApplianceStatus.paused;
                hasRoom = cRooms.TryGetValue(program ?? string.Empty, out room);
                // Unreported levels default to suction 1 ("Standard") and water 2 ("Medium").
                suction = cSuctionLevel.GetValueOrDefault(1);
                water = cWaterLevel.GetValueOrDefault(2);
                if (!pause) {
                    // Clearing the latch lets the next rest state read idle rather than finished
                    // again; resuming keeps the latch for the cycle in progress.
                    cLatch = false;                              // the finished cycle is done being reported
                }
            }

            // Resuming and whole-home cleaning both use the same action (siid 2, aiid 1) with no
            // arguments.
            if (pause || !hasRoom) {
                call(2, 1, null);
                return;
            }
            selects = new JArray();
            // With room 3, suction 2 and water 2 the entry is [3,1,2,2,1], and the parameter below
            // becomes {"selects":[[3,1,2,2,1]]}.
            selects.Add(new JArray(room, 1, suction, water, 1));
            JObject obj = new JObject();
            obj.Add("selects", selects);
            string commandJson = obj.ToString(Formatting.None);
            // The selects JSON is sent as a string value under piid 10, not as a nested object.
            call(4, 1, new JArray(
                new JObject() { { "piid", 1 }, { "value", 18 } },
                new JObject() { { "piid", 10 }, { "value", commandJson } }));
        }

        public override void setStop() {
            onConsole?.Invoke("DreameVacuum " + Name + " setStop");
            // Sent with no state change here; the new status arrives with the next property
            // report.
            call(4, 2, null);
        }

        public override void setProgram(string name) {
            onConsole?.Invoke("DreameVacuum " + Name + " setProgram=" + name);
            lock (cSync) {
                // Unknown names are ignored, but state is still recalculated.
                if (programs.Contains(name)) {
                    program = name;
                }
                calculateState();
            }
        }

        public override void setCommand(string id) {
            onConsole?.Invoke("DreameVacuum " + Name + " setCommand=" + id);
            // Unknown ids fall through and send nothing.
            switch (id) {
            case cPause:
                call(2, 2, null);
                break;

            case cResume:
                call(2, 1, null);
                break;

            case cDock:
                call(3, 1, null);
                break;

            case cLocate:
                call(7, 1, null);
                break;
            }
        }

        public override void setMode(string id, string choice) {
            onConsole?.Invoke("DreameVacuum " + Name + " setMode=" + id + ", " + choice);
            int piid = id == cSuction ? 4 : id == cWater ? 5 : 0;
            // Choosing "Low" for water gives piid 5 and level 1; an unknown choice gives -1 and is
            // rejected below.
            int level = id == cSuction ? Array.IndexOf(cSuctionLevels, choice) : id == cWater ? Array.IndexOf(cWaterLevels, choice) : -1;
            // Water level 0 is refused, matching the blank first entry that the water mode never
            // offers.
            if (piid == 0 || level < (id == cWater ? 1 : 0)) {
                return;
            }
            // No send delegate gives null, so nothing is applied locally.
            string answer = send != null ? send("set_properties", new JArray(new JObject() { { "did", info.did }, { "siid", 4 }, { "piid", piid }, { "value", level } })) : null;
            if (answer == string.Empty) {
                // Only an empty answer means success; the level is then folded in through apply at
                // once instead of waiting for the robot's own report.
                apply(new Dictionary<string, JToken>() { { string.Format("4.{0}", piid), level } });
            }
        }

        /// <summary>
        /// One action call. 'inner' is the argument array, null for none.
        /// </summary>
        private void call(int siid, int aiid, JArray inner) {
            onConsole?.Invoke(string.Format("{0} call siid={1} aiid={2} in={3}", Name, siid, aiid, inner?.ToString(Formatting.None)));
            // A missing argument array is sent as an empty one rather than omitted.
            string answer = send != null ? send("action", new JObject() { { "did", info.did }, { "siid", siid }, { "aiid", aiid }, { "in", inner ?? new JArray() } }) : null;
            // A refusal is only logged; the caller is not told the action failed.
            if (!string.IsNullOrEmpty(answer)) {
                onConsole?.Invoke(string.Format("{0} siid={1} aiid={2} refused: {3}", Name, siid, aiid, answer));
            }
        }

        /// <summary>
        /// Used by apply to detect visible changes, so any field left out here does not count as a
        /// change.
        /// </summary>
        public override string ToString() {
            return string.Format("{0}: {1} '{2}' battery={3} error={4} modes=[{5}] program={6} details=[{7}] available={8}",
                Name, status, statusText, battery, cError,
                string.Join(", ", modes.Select(m => m.id + "=" + m.value)),
                program, string.Join("; ", details), isAvailable);
        }
    }
}
