/*
 * Tests DreameVacuum, which maps robot properties keyed "siid.piid" onto the
 * SOLNOTECApplianceDevice view: status, status text, details, command enablement, modes, programs
 * and alerts. State enters only through apply (as a dictionary or a JArray of siid/piid/value
 * entries), applyRooms and setOnline. User actions go out through the send delegate, which one
 * test replaces to record each request as its method plus compact JSON.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace Dreame.Tests {

    public class DreameVacuumTests {

        private static DreameVacuum robot() {
            return new DreameVacuum(new DreameRobotInfo { did = "d1", model = "dreame.robot.r2228", displayName = "L10s", name = "Robo" });
        }

        /// <summary>
        /// Takes alternating keys and values: props("2.1", 2, "3.1", 80) gives {"2.1": 2, "3.1":
        /// 80}. An odd count throws on the missing value.
        /// </summary>
        private static Dictionary<string, JToken> props(params object[] b) {
            Dictionary<string, JToken> values = new Dictionary<string, JToken>();
            for (int i = 0; i < b.Length; i += 2) {
                values[(string)b[i]] = JToken.FromObject(b[i + 1]);
            }
            return values;
        }

        private static bool enabled(SOLNOTECApplianceDevice v, string id) {
            // Find returns null for an unknown id, so this throws rather than returning false.
            return v.commands.Find(b => b.id == id).enabled;
        }

        [Fact]
        public void PropertiesTurnIntoStatus() {
            DreameVacuum v = robot();
            SOLNOTECApplianceDevice d = v;

            // In these asserts, 2.1 is the state (2 reads as idle), 3.1 the battery and 9.2 and
            // 11.1 the main brush and filter values shown in details.
            Assert.True(v.apply(props("2.1", 2, "3.1", 80, "9.2", 50, "11.1", 30)));
            Assert.Equal(SOLNOTECApplianceStatus.idle, d.status);
            Assert.Equal("Idle", d.statusText);
            Assert.Equal(80, v.battery);
            Assert.Equal(new[] { "80% battery", "Main Brush — 50", "Filter — 30", "model — L10s (r2228)" }, d.details);
            Assert.True(d.canStart && !d.canStop && enabled(d, DreameVacuum.cDock));
            Assert.False(enabled(d, DreameVacuum.cPause) || enabled(d, DreameVacuum.cResume));

            // State 1 reads as running, which enables stop and pause and disables start.
            v.apply(props("2.1", 1));
            Assert.Equal(SOLNOTECApplianceStatus.running, d.status);
            Assert.True(d.canStop && !d.canStart && enabled(d, DreameVacuum.cPause));

            v.apply(props("2.1", 3));
            Assert.Equal(SOLNOTECApplianceStatus.paused, d.status);
            Assert.True(enabled(d, DreameVacuum.cResume) && !enabled(d, DreameVacuum.cPause));

            // The same state 2 that read as idle at first now reads as finished, because it
            // follows a run.
            v.apply(props("2.1", 2));
            Assert.Equal(SOLNOTECApplianceStatus.finished, d.status);

            // Going offline overrides the status and disables every control, including dock.
            v.setOnline(false);
            Assert.Equal(SOLNOTECApplianceStatus.offline, d.status);
            Assert.False(d.canControl || d.canStart || enabled(d, DreameVacuum.cDock));
        }

        [Fact]
        public void ErrorAlertsOnceUntilCleared() {
            DreameVacuum v = robot();
            List<string> alerts = new List<string>();
            v.onAlert = (b, text) => alerts.Add(text);
            // The JArray form with siid 2 and piid 2 is the "2.2" error property, and value 2
            // reads as the cliff sensor error.
            JArray error = JArray.Parse("[{\"siid\":2,\"piid\":2,\"value\":2}]");

            v.apply(props("2.1", 2));
            v.apply(error);
            Assert.Equal("Cliff sensor error", v.lastAlert);
            Assert.Equal("Idle. Cliff sensor error", v.statusText);
            // A repeat of the same error raises no second alert.
            v.apply(error);
            Assert.Single(alerts);

            // An error value of 0 clears the text from statusText and re-arms the alert, so the
            // next error alerts again.
            v.apply(props("2.2", 0));
            Assert.Equal("Idle", v.statusText);
            v.apply(error);
            Assert.Equal(new[] { "Cliff sensor error", "Cliff sensor error" }, alerts);
        }

        [Fact]
        public void RoomsBecomePrograms() {
            DreameVacuum v = robot();
            // Whole Home comes first and names are sorted. A duplicate name gets its room number
            // appended, so the second Kitchen (room 3) becomes "Kitchen 3".
            v.applyRooms(new List<Tuple<int, string>> { Tuple.Create(1, "Kitchen"), Tuple.Create(2, "Bed"), Tuple.Create(3, "Kitchen") });
            Assert.Equal(new[] { DreameVacuum.cWholeHome, "Bed", "Kitchen", "Kitchen 3" }, v.programs);
        }

        [Fact]
        public void ModeAndStartSendTheirRequests() {
            DreameVacuum v = robot();
            SOLNOTECApplianceDevice d = v;
            List<string> sent = new List<string>();
            v.send = (method, p) => { sent.Add(method + " " + p.ToString(Formatting.None)); return string.Empty; };
            // Property 4.4 holds the suction level. Choosing "Strong" below sends the value 2.
            v.apply(props("2.1", 2, "4.4", 1));

            d.setMode(DreameVacuum.cSuction, "Strong");
            Assert.Equal("set_properties [{\"did\":\"d1\",\"siid\":4,\"piid\":4,\"value\":2}]", sent[0]);
            Assert.Equal("Strong", d.modes[0].value);

            // With the state idle and no room chosen, start sends action siid 2 aiid 1 with no
            // inputs, the first entry of the expected list.
            d.setStart();
            v.applyRooms(new List<Tuple<int, string>> { Tuple.Create(5, "Kitchen") });
            d.setProgram("Kitchen");
            // With a room program, start sends action siid 4 aiid 1 with piid 1 set to 18 and piid
            // 10 set to a JSON string selecting room 5 followed by 1, 2, 2, 1.
            d.setStart();
            v.apply(props("2.1", 3));
            // While paused, start again sends siid 2 aiid 1.
            d.setStart();

            string resume = "action {\"did\":\"d1\",\"siid\":2,\"aiid\":1,\"in\":[]}";
            // GetRange(1, 3) skips the set_properties request already checked above.
            Assert.Equal(new[] { resume, "action {\"did\":\"d1\",\"siid\":4,\"aiid\":1,\"in\":[{\"piid\":1,\"value\":18},{\"piid\":10,\"value\":\"{\\\"selects\\\":[[5,1,2,2,1]]}\"}]}", resume }, sent.GetRange(1, 3));
        }
    }
}
