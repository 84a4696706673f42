// Stand-in for the Dreame cloud: its HTTP API (sign-in, device list, robot commands, map files)
// and its MQTT push broker, as the driver's DreameCloud and DreameMqtt use them. The example and
// the tests run it on loopback; it serves the one account read from an account file.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DreameStandIn {

    /// <summary>
    /// Holds the account's robots in memory and guards them, the token and the refresh token with
    /// one lock. The listener thread hands each request to the thread pool, and answer sends it to
    /// sign-in, a signed-in API call or the map file. Start must run before set or any client call,
    /// since it opens both the listener and the broker. Both set and the robot commands write
    /// through store, which updates the properties and injects one properties_changed message on
    /// the robot's status topic. Each sign-in replaces the token, so every later API call and MQTT
    /// connection is accepted only with the newest one.
    /// </summary>
    public class StandInCloud : IDisposable {

        private const string api = "/api/dreame-user-iot/";

        private readonly object sync = new object();
        private readonly string email, password, region, uid;
        private readonly List<JObject> robots;     // did, model, name, mac, sn, rooms [{id, name}], props {"siid.piid": value}
        private readonly int httpPort, mqttPort;
        private HttpListener listener;
        private MqttServer broker;
        private string refresh = string.Empty;
        private int published;

        /// <summary>Log lines as requests and pushes go by.</summary>
        public Action<string> onConsole;

        /// <summary>The current access token, empty until someone signs in.</summary>
        public string token { get; private set; } = string.Empty;

        public string address => "http://127.0.0.1:" + httpPort;

        public StandInCloud(string accountFile, int httpPort, int mqttPort = 8884) {
            var account = JObject.Parse(File.ReadAllText(accountFile));
            email = (string)account["email"];
            password = (string)account["password"];
            region = (string)account["region"];
            uid = (string)account["uid"];
            robots = account["robots"].Cast<JObject>().ToList();
            this.httpPort = httpPort;
            this.mqttPort = mqttPort;
        }

        /// <summary>Starts the HTTP API and the MQTT broker; returns once both listen.</summary>
        public void Start() {
            listener = new HttpListener();
            listener.Prefixes.Add(address + "/");
            listener.Start();
            new Thread(listen) { IsBackground = true, Name = "StandInCloud" }.Start();

            var factory = new MqttServerFactory();
            broker = factory.CreateMqttServer(factory.CreateServerOptionsBuilder().WithDefaultEndpoint()
                .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointBoundIPV6Address(IPAddress.None)
                .WithDefaultEndpointPort(mqttPort).Build());
            broker.ValidatingConnectionAsync += validating;
            broker.StartAsync().GetAwaiter().GetResult();

            onConsole?.Invoke($"Dreame stand-in cloud on {address}, MQTT on 127.0.0.1:{mqttPort}");
            onConsole?.Invoke($"account {email} password {password} region {region} uid {uid}");
            foreach (var robot in robots) {
                onConsole?.Invoke($"robot {robot["did"]} {robot["model"]} \"{robot["name"]}\"");
            }
        }

        /// <summary>Changes one robot property ("siid.piid") and pushes the change.</summary>
        public void set(string did, string key, JToken value) {
            lock (sync) {
                var robot = find(did);
                if (robot == null) {
                    onConsole?.Invoke("no robot " + did);
                    return;
                }
                store(robot, new JObject { [key] = value });
            }
        }

        public void Dispose() {
            try {
                listener?.Close();
            } catch (Exception) {
            }
            broker?.StopAsync().GetAwaiter().GetResult();
            broker?.Dispose();
        }

        // ================================================================
        //  HTTP
        // ================================================================

        private void listen() {
            var http = listener;
            while (true) {
                HttpListenerContext context;
                try {
                    context = http.GetContext();
                } catch (Exception) {
                    return;                                  // stopped
                }
                ThreadPool.QueueUserWorkItem(_ => answer(context));
            }
        }

        private void answer(HttpListenerContext context) {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            int status = 200;
            string type = "application/json", text;
            try {
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) {
                    body = reader.ReadToEnd();
                }
                if (request.HttpMethod == "GET" && path.StartsWith("/files/")) {
                    type = "text/plain";
                    text = mapText(request.QueryString["did"]);
                    if (text == null) {
                        status = 404;
                        text = "no such file";
                    }
                } else if (path == "/auth/token") {
                    (status, text) = signIn(body);
                } else if (path.StartsWith(api)) {
                    (status, text) = call(path.Substring(api.Length), body, request.Headers["Authorization"]);
                } else {
                    (status, text) = (404, fault("404", "not found"));
                }
            } catch (Exception e) {
                (status, text) = (500, fault("500", e.Message));
            }
            onConsole?.Invoke($"{request.HttpMethod} {path} -> {status}");
            try {
                var bytes = Encoding.UTF8.GetBytes(text);
                context.Response.StatusCode = status;
                context.Response.ContentType = type + "; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            } catch (Exception) {
                // the listener was closed under us
            }
        }

        private static string fault(string code, string message) {
            return new JObject { ["code"] = code, ["message"] = message }.ToString(Formatting.None);
        }

        /// <summary>Password sign-in or refresh; each success makes a new token and refresh token.</summary>
        private (int, string) signIn(string body) {
            var form = new Dictionary<string, string>();
            foreach (var pair in body.Split('&')) {
                var parts = pair.Split('=', 2);
                form[WebUtility.UrlDecode(parts[0])] = parts.Length > 1 ? WebUtility.UrlDecode(parts[1]) : string.Empty;
            }
            lock (sync) {
                bool good = form.TryGetValue("refresh", out string presented)
                    ? refresh.Length > 0 && presented == refresh
                    : string.Equals(form.GetValueOrDefault("account"), email, StringComparison.OrdinalIgnoreCase)
                        && form.GetValueOrDefault("password") == md5(password + "PASSWORD_SALT");
                if (!good) {
                    return (401, fault("40004", "wrong account, password or refresh token"));
                }
                // Tokens here never lapse, though the answer gives expires_in 3600; one stays good
                // until the next sign-in replaces it.
                token = Guid.NewGuid().ToString("N");
                refresh = Guid.NewGuid().ToString("N");
                return (200, new JObject {
                    ["access_token"] = token, ["refresh_token"] = refresh, ["expires_in"] = 3600, ["uid"] = uid,
                    ["tenant_id"] = "000000", ["lang"] = "en", ["country"] = "DE", ["region"] = "eu"
                }.ToString(Formatting.None));
            }
        }

        /// <summary>One signed-in API call; path is what follows "/api/dreame-user-iot/".</summary>
        private (int, string) call(string path, string body, string authorization) {
            lock (sync) {
                if (token.Length == 0 || authorization != token) {
                    return (401, fault("40005", "unauthorized"));
                }
                var json = body.Length > 0 ? JObject.Parse(body) : new JObject();
                var robot = find((string)json["did"]);
                JToken data;
                if (path == "iotuserbind/device/listV2") {
                    data = new JObject {
                        ["page"] = new JObject {
                            ["records"] = new JArray(robots.Select(r => new JObject {
                                ["did"] = r["did"], ["model"] = r["model"], ["name"] = r["name"],
                                ["customName"] = new JObject { ["customname"] = r["name"] },
                                ["mac"] = r["mac"], ["sn"] = r["sn"], ["bindDomain"] = uid
                            }))
                        }
                    };
                } else if (robot == null) {
                    return (200, new JObject { ["code"] = "80001", ["success"] = false, ["message"] = "device offline" }.ToString(Formatting.None));
                } else if (path == "iotuserdata/getDeviceInfo") {
                    data = new JObject { ["localip"] = "127.0.0.1", ["bindDomain"] = uid };
                } else if (path == $"iotstatus/action-{uid.Split('.')[0]}/api/v3") {   // routed by the bind domain's prefix
                    data = new JObject { ["result"] = command(robot, json["data"]) };
                } else if (path == "iotuserdata/getDeviceData") {
                    data = new JArray(new JObject { ["key"] = "5.1", ["value"] = $"map/{robot["did"]}/current" });
                } else if (path == "iotfile/getDownloadUrl") {
                    data = $"{address}/files/{Uri.EscapeDataString((string)json["filename"] ?? string.Empty)}?did={robot["did"]}";
                } else {
                    return (404, fault("404", "no such call"));
                }
                return (200, new JObject { ["code"] = 0, ["success"] = true, ["data"] = data }.ToString(Formatting.None));
            }
        }

        /// <summary>A robot command: get_properties, set_properties or action. Runs under the lock.</summary>
        private JToken command(JObject robot, JToken request) {
            var did = (string)robot["did"];
            var props = (JObject)robot["props"];
            var parameters = request?["params"];
            switch ((string)request?["method"]) {
            case "get_properties":
                return new JArray(parameters.Select(p => {
                    var value = props[(int)p["siid"] + "." + (int)p["piid"]];
                    var answer = new JObject { ["did"] = did, ["siid"] = p["siid"], ["piid"] = p["piid"], ["code"] = value == null ? -1 : 0 };
                    if (value != null) {
                        answer["value"] = value.DeepClone();
                    }
                    return answer;
                }));

            case "set_properties":
                var change = new JObject();
                foreach (var p in parameters) {
                    change[(int)p["siid"] + "." + (int)p["piid"]] = p["value"];
                }
                store(robot, change);
                return new JArray(parameters.Select(p => new JObject { ["did"] = did, ["siid"] = p["siid"], ["piid"] = p["piid"], ["code"] = 0 }));

            case "action":
                var done = actionResult((int)parameters["siid"], (int)parameters["aiid"]);
                if (done == null || (int)parameters["siid"] * 100 + (int)parameters["aiid"] == 401 && !roomList(parameters["in"])) {
                    return new JObject { ["code"] = -1 };
                }
                // A robot moves through its states as it works; here an action's end state is
                // stored and pushed within the same call.
                store(robot, done);
                return new JObject { ["code"] = 0, ["out"] = new JArray() };

            default:
                return JValue.CreateNull();
            }
        }

        /// <summary>The properties an action changes, as a robot would; null for an unknown action.</summary>
        private static JObject actionResult(int siid, int aiid) {
            switch (siid * 100 + aiid) {
            case 201: return new JObject { ["2.1"] = 1, ["4.7"] = 0 };      // start / resume: sweeping
            case 401: return new JObject { ["2.1"] = 107 };                 // room clean
            case 202: return new JObject { ["2.1"] = 3 };                   // pause
            case 402: return new JObject { ["2.1"] = 2 };                   // stop: idle
            case 301: return new JObject { ["2.1"] = 8 };                   // dock: returning
            case 701: return new JObject();                                 // locate
            default: return null;
            }
        }

        /// <summary>Whether a room clean names its rooms under "selects" in piid 10.</summary>
        private static bool roomList(JToken inner) {
            var rooms = inner?.FirstOrDefault(p => (int)p["piid"] == 10)?["value"];
            return rooms != null && JObject.Parse((string)rooms)["selects"] is JArray;
        }

        private JObject find(string did) {
            return robots.FirstOrDefault(r => (string)r["did"] == did);
        }

        // ================================================================
        //  MQTT
        // ================================================================

        private Task validating(ValidatingConnectionEventArgs e) {
            bool good = e.UserName == uid && token.Length > 0 && e.Password == token;
            if (!good) {
                e.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
            }
            onConsole?.Invoke($"MQTT {e.ClientId} {e.UserName} {(good ? "connected" : "refused")}");
            return Task.CompletedTask;
        }

        /// <summary>Stores property values and pushes them as one properties_changed message. Runs under the lock.</summary>
        private void store(JObject robot, JObject change) {
            var did = (string)robot["did"];
            foreach (var c in change.Properties()) {
                robot["props"][c.Name] = c.Value.DeepClone();
            }
            if (change.Count == 0 || broker == null) {
                return;
            }
            var n = ++published;
            var payload = new JObject {
                ["id"] = n,
                ["data"] = new JObject {
                    ["id"] = n, ["method"] = "properties_changed",
                    ["params"] = new JArray(change.Properties().Select(c => new JObject {
                        ["did"] = did, ["siid"] = int.Parse(c.Name.Split('.')[0]), ["piid"] = int.Parse(c.Name.Split('.')[1]), ["value"] = c.Value.DeepClone()
                    }))
                }
            }.ToString(Formatting.None);
            var topic = $"/status/{did}/{uid}/{robot["model"]}/{region}/";
            var message = new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload).Build();
            broker.InjectApplicationMessage(new InjectedMqttApplicationMessage(message) { SenderClientId = "cloud" }).GetAwaiter().GetResult();
            onConsole?.Invoke($"MQTT {topic} {payload}");
        }

        // ================================================================
        //  map file
        // ================================================================

        /// <summary>
        /// The robot's map file, "data,key": data is the URL-safe unpadded base64 of the AES-256-CBC
        /// (key SHA-256 of the key text, IV MD5 of the model's last part) of the zlib of a 27-byte
        /// header (width at 19, height at 21), the grid of room ids and the rooms' JSON.
        /// </summary>
        private string mapText(string did) {
            JObject robot;
            lock (sync) {
                robot = (JObject)find(did)?.DeepClone();
            }
            if (robot == null) {
                return null;
            }
            var rooms = (JArray)robot["rooms"];
            // Unlike a robot's scanned map, this grid is always 8 by 4. Column x gets room
            // x*count/8, so with 3 rooms, columns 0-2, 3-5 and 6-7 take rooms 0, 1 and 2. The last
            // row is never written and stays 0.
            const int width = 8, height = 4;
            var grid = new byte[27 + width * height];
            BinaryPrimitives.WriteUInt16LittleEndian(grid.AsSpan(19), width);
            BinaryPrimitives.WriteUInt16LittleEndian(grid.AsSpan(21), height);
            for (int y = 0; y < height - 1 && rooms.Count > 0; y++) {          // the last row lies outside the rooms
                for (int x = 0; x < width; x++) {
                    grid[27 + y * width + x] = (byte)(int)rooms[x * rooms.Count / width]["id"];
                }
            }
            var segments = new JObject();
            foreach (var room in rooms) {
                var info = new JObject();
                if (room["name"] != null) {
                    info["name"] = Convert.ToBase64String(Encoding.UTF8.GetBytes((string)room["name"]));
                }
                segments[(string)room["id"]] = info;
            }
            var payload = grid.Concat(Encoding.UTF8.GetBytes(new JObject { ["seg_inf"] = segments }.ToString(Formatting.None))).ToArray();

            byte[] packed;
            using (var buffer = new MemoryStream()) {
                using (var zlib = new ZLibStream(buffer, CompressionLevel.Optimal)) {
                    zlib.Write(payload, 0, payload.Length);
                }
                packed = buffer.ToArray();
            }
            var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            var code = ((string)robot["model"]).Split('.').Last();
            byte[] secret;
            using (var aes = Aes.Create()) {
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
                secret = aes.EncryptCbc(packed, MD5.HashData(Encoding.UTF8.GetBytes(code)), PaddingMode.PKCS7);
            }
            return Convert.ToBase64String(secret).TrimEnd('=').Replace('+', '-').Replace('/', '_') + "," + key;
        }

        private static string md5(string text) {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }
    }
}
