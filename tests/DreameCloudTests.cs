/*
 * Runs DreameCloud against a loopback HttpListener that answers each path with the status and body
 * set through answer. Every request's path, content type and body is recorded in seen. Each test
 * sets its answers before calling the client, since serve looks them up per request. xunit builds
 * a new instance for each test, so each test gets its own port, listener and client, and Dispose
 * closes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace Dreame.Tests {

    public class DreameCloudTests : IDisposable {

        private const string api = "/api/dreame-user-iot/";
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, Tuple<int, string>> answers = new Dictionary<string, Tuple<int, string>>();
        private readonly List<string> seen = new List<string>();
        private readonly DreameCloud cloud = new DreameCloud();

        // a loopback HTTP cloud answering canned JSON by path
        public DreameCloudTests() {
            // Binding port 0 lets the system pick a free port; the TcpListener is stopped at once
            // so the HttpListener can take it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(serve);
            cloud.cloudAddress = "http://127.0.0.1:" + port;
            cloud.timeout = 5;
            cloud.load(null, "a@b.c", "eu");
        }

        private async Task serve() {
            while (true) {
                HttpListenerContext c;
                try {
                    c = await listener.GetContextAsync();
                } catch (Exception) {
                    return;
                }
                string path = c.Request.Url.AbsolutePath;
                Tuple<int, string> answer;
                // seen and answers share this lock because serve runs on a pool thread while the
                // test adds answers and reads seen.
                lock (seen) {
                    seen.Add(path + " " + c.Request.ContentType + " " + new StreamReader(c.Request.InputStream).ReadToEnd());
                    // A path with no answer set gets 404 with an empty JSON object.
                    answer = answers.TryGetValue(path, out answer) ? answer : Tuple.Create(404, "{}");
                }
                byte[] bytes = Encoding.UTF8.GetBytes(answer.Item2);
                c.Response.StatusCode = answer.Item1;
                c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                c.Response.Close();
            }
        }

        private void answer(string path, int status, string json) {
            lock (seen) {
                answers[path] = Tuple.Create(status, json);
            }
        }

        public void Dispose() {
            cloud.Dispose();
            listener.Close();
        }

        [Fact]
        public void SignInKeepsTokenAndTellsRefusal() {
            answer("/auth/token", 200, "{\"access_token\":\"T\",\"refresh_token\":\"R\",\"expires_in\":3600,\"uid\":\"U\"}");
            Assert.True(cloud.signIn("good"));
            DreameCloud again = new DreameCloud();
            // Loading the saved text with the same account and region is expected to bring back
            // token T, uid U and refresh R.
            again.load(cloud.save(), "a@b.c", "eu");
            Assert.True(again.hasToken);
            Assert.Equal("T U R", again.session.token + " " + again.session.uid + " " + again.session.refresh);
            // Saved text whose token is null leaves the client without a token.
            again.load("{\"email\":\"a@b.c\",\"region\":\"eu\",\"token\":null}", "a@b.c", "eu");
            Assert.False(again.hasToken);

            answer("/auth/token", 401, "{\"code\":\"40004\",\"message\":\"wrong password\"}");
            // A 401 answer makes signIn return false and sets wasRefused.
            Assert.False(cloud.signIn("bad"));
            Assert.True(cloud.wasRefused);
        }

        [Fact]
        public void ReadRobotsKeepsRobotsAndFillsHost() {
            answer(api + "iotuserbind/device/listV2", 200, "{\"code\":0,\"success\":true,\"data\":{\"page\":{\"records\":["
                + "{\"did\":\"d1\",\"model\":\"dreame.robot.r2228\",\"name\":\"Robo\",\"customName\":{\"customname\":\"L10s\"},\"bindDomain\":\"own\"},"
                + "{\"did\":\"d2\",\"model\":\"dreame.hold.w2422\",\"name\":\"Wet\",\"localip\":\"10.0.0.8\"}]}}}");
            answer(api + "iotuserdata/getDeviceInfo", 200, "{\"code\":0,\"success\":true,\"data\":{\"localip\":\"10.0.0.9\"}}");

            // auth stays false because the list call was not refused.
            List<DreameRobotInfo> robots = cloud.readRobots(out bool auth);
            Assert.False(auth);
            DreameRobotInfo robot = Assert.Single(robots);
            Assert.Equal("d1 Robo L10s 10.0.0.9 own", string.Join(" ", robot.did, robot.name, robot.displayName, robot.host, robot.owner));
        }

        [Fact]
        public void PolledPropertiesReachTheVacuum() {
            // The path carries 10000, the owner's part before its first dot, so the canned answer
            // matches only if the client routes by that prefix.
            answer(api + "iotstatus/action-10000/api/v3", 200, "{\"code\":0,\"success\":true,\"data\":{\"result\":["
                + "{\"siid\":2,\"piid\":1,\"code\":0,\"value\":1},{\"siid\":3,\"piid\":1,\"code\":0,\"value\":77},{\"siid\":4,\"piid\":4,\"code\":-1}]}}");
            DreameVacuum v = new DreameVacuum(new DreameRobotInfo { did = "d1", model = "dreame.robot.r2228", host = "10.0.0.9", owner = "10000.mt.eu.iot.example.com:19973" });

            // The test expects 2.1 = 1 to give status running and 3.1 = 77 to give the battery.
            // The 4.4 entry has code -1 and no value, yet apply still returns true and error stays
            // empty.
            Assert.True(v.apply(cloud.getProperties(v.info, DreameVacuum.stateProps, out string error)));
            Assert.Equal(string.Empty, error);
            Assert.Equal(SOLNOTECApplianceStatus.running, v.status);
            Assert.Equal(77, v.battery);
            // The request went as JSON to the owner's action path, with get_properties as its
            // method.
            Assert.StartsWith(api + "iotstatus/action-10000/api/v3 application/json", seen[0]);
            Assert.Contains("\"method\":\"get_properties\"", seen[0]);
        }

        [Fact]
        public void ObjectNameSentAsListTextGivesItsFirstEntry() {
            // The 5.1 value is a JSON list held in text; objectName is expected to give its first
            // entry.
            answer(api + "iotuserdata/getDeviceData", 200, "{\"code\":0,\"success\":true,\"data\":[{\"key\":\"5.1\",\"value\":\"[\\\"map/d1/current,k\\\",\\\"x\\\"]\"}]}");
            Assert.Equal("map/d1/current,k", cloud.objectName(new DreameRobotInfo { did = "d1" }));
        }

        [Fact]
        public void RefusedTokenIsTold() {
            // A 401 on the device list makes readRobots return null with auth true, unlike a
            // successful list, which leaves auth false.
            answer(api + "iotuserbind/device/listV2", 401, "{\"code\":\"40005\"}");
            Assert.Null(cloud.readRobots(out bool auth));
            Assert.True(auth);
        }
    }
}
