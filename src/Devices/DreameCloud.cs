using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// A Dreame / MOVA cloud account: signs in, finds the robots on the
    /// account, and runs robot commands over the cloud.
    /// </summary>
    public class DreameCloud : IDisposable
    {
        // ================================================================
        //  the session
        // ================================================================

        /// <summary> Servers the account can live on. </summary>
        public static readonly string[] regions = { "de", "cn", "eu", "ru", "us" };

        /// <summary>
        /// The token, the refresh token, the expiry and where the account lives,
        /// which is what you save and come back with tomorrow. Read it.
        /// </summary>
        public DreameSession session { get; private set; } = new DreameSession();

        /// <summary>
        /// Where the cloud lives. Normally left alone - it picks the address
        /// from the account's region.
        /// </summary>
        public string cloudAddress { get; set; } = string.Empty;

        public int timeout { get; set; } = 20;
        public string lastError { get; private set; } = string.Empty;

        /// <summary>
        /// True when the last sign-in or refresh was refused by the cloud, as
        /// against a failure to reach it.
        /// </summary>
        public bool wasRefused { get; private set; }

        /// <summary>True when there is a token with more than ten minutes left on it.</summary>
        public bool hasToken => session.token.Length > 0 && session.expires > DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 600;

        /// <summary>The account's region, "de" when none is known.</summary>
        public string region => session.region.Length > 0 ? session.region : "de";

        private string baseAddress()
        {
            return cloudAddress.Length > 0 ? cloudAddress.TrimEnd('/') : "https://" + region + ".cloud.example";
        }

        private readonly object sync = new object();

        // One HTTP link each, opened once and kept open.
        private SOLNOTECHttp http;
        private SOLNOTECHttp mapHost;
        private volatile bool disposed;
        private int counter;        // the cloud wants a different one per robot call

        // A random value, fixed for this instance, that goes into every request's auth header.
        private readonly string salt = md5(Guid.NewGuid().ToString("D"));

        /// <summary>Appends a line to the log as things go.</summary>
        public Action<string> onConsole;

        /// <summary>
        /// Reports something the connection caught for itself. Null unless the
        /// driver assigns it.
        /// </summary>
        public Action<string, Exception> onException;

        // ================================================================
        //  sign in, keep alive, save
        // ================================================================

        /// <summary>
        /// Takes a session the caller has had before - the token, the refresh
        /// and everything that goes with them - and gets ready to use it. It
        /// neither checks the token nor touches the cloud. A session for another
        /// account or region is replaced by an empty one.
        /// </summary>
        public void load(string saved, string email, string region)
        {
            onConsole?.Invoke("Dreame.load");
            try { session = string.IsNullOrEmpty(saved) ? new DreameSession() : JsonConvert.DeserializeObject<DreameSession>(saved) ?? new DreameSession(); }
            catch { session = new DreameSession(); }

            var region_ = (region ?? string.Empty).Trim().ToLowerInvariant();
            if (!regions.Contains(region_)) region_ = "de";
            if (!string.Equals(session.email, email, StringComparison.OrdinalIgnoreCase) || session.region != region_)
                session = new DreameSession { email = email ?? string.Empty, region = region_ };
        }

        /// <summary>The account, ready to carry across a restart.</summary>
        public string save()
        {
            onConsole?.Invoke("Dreame.save");
            return JsonConvert.SerializeObject(session);
        }

        /// <summary>
        /// Signs in with a password, which is sent only as an MD5 hash.
        /// </summary>
        public bool signIn(string password)
        {
            onConsole?.Invoke("Dreame.signIn: " + session.email + " " + region);
            string b = "account=" + Uri.EscapeDataString(session.email)
                     + "&password=" + md5(password + "PASSWORD_SALT");
            if (session.country.Length > 0 && session.lang.Length > 0) b += "&country=" + session.country + "&lang=" + session.lang;
            return gettingNewToken(b);
        }

        /// <summary>Turns the session's refresh token into a brand new token.
        /// false if there is no refresh token to use or it did not work; a
        /// refused refresh token is dropped from the session.</summary>
        public bool renew()
        {
            onConsole?.Invoke("Dreame.renew");
            if (session.refresh.Length == 0) return false;
            if (gettingNewToken("refresh=" + Uri.EscapeDataString(session.refresh))) return true;

            if (wasRefused)
            {
                session.refresh = string.Empty;
                wasRefused = false;
            }
            return false;
        }

        /// <summary>One login/refresh call, the reply into the session; false if
        /// the cloud gave no token.</summary>
        private bool gettingNewToken(string body)
        {
            onConsole?.Invoke("Dreame.gettingNewToken");
            lastError = string.Empty;
            wasRefused = false;

            JObject json = null;
            string raw;
            int status;
            lock (sync)
            {
                var http = gettingHttp();
                if (http == null) return false;
                raw = http.postString(baseAddress() + "/auth/token", body, headers(false), "application/x-www-form-urlencoded");
                if (!http.Answered) { lastError = "the cloud never answered: " + http.NoAnswerReason; return false; }
                status = http.Status;
            }

            try { json = string.IsNullOrEmpty(raw) ? null : JObject.Parse(raw); } catch { }
            var accessToken = DreameText.str(json?["access_token"]);
            if (accessToken.Length == 0)
            {
                var code = DreameText.str(json?["code"]);
                wasRefused = status == 400 || status == 401 || status == 403 || code == "40004" || code == "40005";
                lastError = wasRefused ? "the cloud refused (" + DreameText.str(json?["message"]) + ")" : $"the cloud offered no token (HTTP {status})";
                return false;
            }

            session.token = accessToken;
            var refresh = DreameText.str(json["refresh_token"]);
            if (refresh.Length > 0) session.refresh = refresh;
            session.expires = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + (DreameText.num(json["expires_in"]) ?? 3600);
            session.uid = keptWhenMissing(json["uid"], session.uid);
            session.tenant = keptWhenMissing(json["tenant_id"], session.tenant);
            session.lang = keptWhenMissing(json["lang"], session.lang);
            session.country = keptWhenMissing(json["country"], session.country);
            session.serverRegion = keptWhenMissing(json["region"], session.serverRegion);
            onConsole?.Invoke($"Dreame.gettingNewToken: signed in, account {session.uid}, good for {(session.expires - DateTimeOffset.UtcNow.ToUnixTimeSeconds()) / 60} minutes");
            return true;
        }

        private static string keptWhenMissing(JToken token, string kept)
        {
            var value = DreameText.str(token);
            return value.Length > 0 ? value : kept;
        }

        /// <summary>
        /// Signs in afresh with the given account.
        ///
        /// true  - the login is good;
        /// false - it has been rejected on the spot;
        /// null  - it could not be tried just now.
        /// </summary>
        public bool? checkLogin(string email, string password, string region)
        {
            onConsole?.Invoke("Dreame.checkLogin: " + email);
            load(string.Empty, email, region);
            if (signIn(password)) return true;
            return wasRefused ? false : (bool?)null;
        }

        // ================================================================
        //  the robots
        // ================================================================

        /// <summary>
        /// Every robot the account owns: the cloud hands back every device on
        /// the account, and only robots are kept. auth says the login itself
        /// had been refused, so a caller can quit its own retrying.
        /// </summary>
        public List<DreameRobotInfo> readRobots(out bool auth)
        {
            onConsole?.Invoke("Dreame.readRobots");
            var r = gettingNewReply("/dreame-user-iot/iotuserbind/device/listV2", null);
            auth = r.auth;
            if (r.json == null) { lastError = r.error; return null; }

            var robots = new List<DreameRobotInfo>();
            foreach (var d in r.json["data"]?["page"]?["records"] as JArray ?? new JArray())
            {
                var model = DreameText.str(d["model"]);
                if (!model.Contains(".robot.")) continue;
                var did = DreameText.str(d["did"]);
                if (did.Length == 0) continue;
                var dspName = DreameText.str(d["customName"]?["customname"]);
                robots.Add(new DreameRobotInfo
                {
                    did = did, model = model, displayName = dspName,
                    name = new[] { DreameText.str(d["name"]), dspName, did }.First(n => n.Length > 0),
                    mac = DreameText.str(d["mac"]), serial = DreameText.str(d["sn"]),
                    host = DreameText.str(d["localip"]), owner = DreameText.str(d["bindDomain"])
                });
            }

            // The device list does not always carry the address or the domain;
            // the device info fills in whatever is missing.
            foreach (var robot in robots.Where(x => x.host.Length == 0 || x.owner.Length == 0))
            {
                r = gettingNewReply("/dreame-user-iot/iotuserdata/getDeviceInfo", new JObject { ["did"] = robot.did });
                var info = r.json?["data"];
                if (robot.host.Length == 0) robot.host = DreameText.str(info?["localip"]);
                if (robot.owner.Length == 0) robot.owner = DreameText.str(info?["bindDomain"]);
            }
            onConsole?.Invoke($"Dreame.readRobots: {robots.Count} robots");
            return robots;
        }

        /// <summary>Run one robot command. null if the cloud refused or gave
        /// nothing back - error says which.</summary>
        public JToken send(DreameRobotInfo robot, string method, JToken parameters, out string error)
        {
            onConsole?.Invoke($"Dreame.send: {robot.name} {method} {parameters?.ToString(Formatting.None)}");
            error = string.Empty;
            var domain = robot.owner.Length > 0 ? "-" + robot.owner.Split('.')[0] : string.Empty;

            // Up to two tries, each with a fresh id; the second only when the
            // cloud reported success but gave no result.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                var count = Interlocked.Increment(ref counter);
                var r = gettingNewReply("/dreame-user-iot/iotstatus/action" + domain + "/api/v3", new JObject
                {
                    ["did"] = robot.did, ["id"] = count,
                    ["data"] = new JObject { ["did"] = robot.did, ["id"] = count, ["method"] = method, ["params"] = parameters }
                });

                if (r.auth) { error = "the cloud line is not signed in"; return null; }
                if (!r.answered) { error = "the cloud never answered"; return null; }

                var result = r.json?["data"]?["result"];
                if (result != null) return result;

                if (r.code == "80001" || r.msg.ToLowerInvariant().Contains("timeout")) { error = "timeout"; return null; }

                error = r.error.Length > 0 ? r.error : "the robot refused";
                if (!r.success) return null;
            }
            return null;
        }

        /// <summary>Read a list of {siid, piid} properties in one call.
        /// Answers keyed by siid.piid; a refused one is simply absent.</summary>
        public Dictionary<string, JToken> getProperties(DreameRobotInfo robot, IEnumerable<int[]> props, out string error)
        {
            onConsole?.Invoke($"Dreame.getProperties: {robot.name}");
            var want = new JArray(props.Select(p => new JObject { ["did"] = robot.did, ["siid"] = p[0], ["piid"] = p[1] }));
            var result = send(robot, "get_properties", want, out error) as JArray;
            if (result == null) return null;

            var values = new Dictionary<string, JToken>();
            foreach (var item in result)
                if (DreameText.str(item["code"]) == "0" || item["code"] == null)
                    if (item["value"] != null) values[$"{DreameText.str(item["siid"])}.{DreameText.str(item["piid"])}"] = item["value"];
            return values;
        }

        /// <summary>One value the cloud keeps for the robot. A list gives its
        /// first entry; a value that cannot be read gives an empty string.</summary>
        public string objectName(DreameRobotInfo robot)
        {
            onConsole?.Invoke($"Dreame.objectName: {robot.name}");
            var reply = gettingNewReply("/dreame-user-iot/iotuserdata/getDeviceData", new JObject
            {
                ["did"] = robot.did,
                ["keys"] = "[{\"siid\":5,\"piid\":1}]"
            });

            var data = reply.json?["data"] as JArray;
            var value = data?.FirstOrDefault()?["value"];
            if (value is JArray arr) return DreameText.str(arr.FirstOrDefault());

            // the value may itself arrive as encoded JSON text
            var raw = DreameText.str(value);
            if (raw.StartsWith("[", StringComparison.Ordinal))
                try { return DreameText.str(JArray.Parse(raw).FirstOrDefault()); }
                catch { return string.Empty; }
            return raw;
        }

        /// <summary>Ask the cloud for one of the robot's files by name. The
        /// cloud answers with a URL; the file is read out of it. null on any
        /// failure.</summary>
        public string mapFile(DreameRobotInfo robot, string name)
        {
            onConsole?.Invoke($"Dreame.mapFile: {robot.name} {name}");
            var r = gettingNewReply("/dreame-user-iot/iotfile/getDownloadUrl",
                new JObject { ["did"] = robot.did, ["model"] = robot.model, ["filename"] = name, ["region"] = region });

            var url = DreameText.str(r.json?["data"]);
            if (url.Length == 0) return null;

            lock (sync)
            {
                var mapsite = gettingMapsHost();
                if (mapsite == null) return null;
                var body = mapsite.getString(url, 1);
                return mapsite.Succeeded ? body : null;
            }
        }

        // ================================================================
        //  the transport - the app's own crypto and headers
        // ================================================================

        private Dictionary<string, string> headers(bool authorized)
        {
            onConsole?.Invoke($"Dreame.headers: {authorized}");
            var signedNonce = "AUTH_PREFIX_" + md5(session.email + "LOGIN_SALT").Substring(0, 8)
                            + "_dreame_" + md5(session.email + "HEADER_SALT").Substring(0, 8)
                            + "_MOVA_" + salt;

            var headers = new Dictionary<string, string>
            {
                ["User-Agent"] = "APP_USER_AGENT",
                ["Dreame-Auth"] = signedNonce,
                ["Tenant-Id"] = session.tenant.Length > 0 ? session.tenant : "TENANT_ID",
                ["Accept-Language"] = "en-US"
            };

            if (session.serverRegion.Length > 0 && session.lang.Length > 0 && session.country.Length > 0)
                headers["Dreame-Meta"] = encrypted($"{session.serverRegion},{session.lang},{session.country}");

            if (authorized && session.token.Length > 0) headers["Authorization"] = session.token;
            return headers;
        }

        /// <summary>
        /// The transmission crypto: AES ECB with PKCS7 padding, then base64.
        /// </summary>
        private string encrypted(string text)
        {
            onConsole?.Invoke($"Dreame.encrypted: {text}");
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = Encoding.UTF8.GetBytes("KEY_PLACEHOLDER_");

                var data = Encoding.UTF8.GetBytes(text);
                using (var transform = aes.CreateEncryptor())
                    return Convert.ToBase64String(transform.TransformFinalBlock(data, 0, data.Length));
            }
        }

        /// <summary>
        /// Signs and posts a request and reads what came back. Never throws.
        /// </summary>
        private DreameReply gettingNewReply(string path, JObject body = null)
        {
            onConsole?.Invoke($"Dreame.gettingNewReply: {path}");
            var r = new DreameReply();
            try
            {
                string signed = null;
                if (body != null)
                {
                    var stamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    var copy = (JObject)body.DeepClone();
                    copy["sign"] = md5(splice(body, true) + stamp.ToString(CultureInfo.InvariantCulture) + "KEY_PLACEHOLDER_");
                    copy["timestamp"] = stamp;
                    signed = copy.ToString(Formatting.None);
                }

                string raw;
                lock (sync)
                {
                    var http = gettingHttp();
                    if (http == null) { r.error = "the cloud connection is gone"; return r; }

                    raw = http.postString(baseAddress() + "/api" + path, signed ?? string.Empty, headers(true), "application/json");
                    r.answered = http.Answered;
                    r.status = http.Status;
                    if (!http.Answered) { r.error = "the cloud never answered: " + http.NoAnswerReason; return r; }
                }

                JObject data = null;
                try { data = string.IsNullOrEmpty(raw) ? null : JObject.Parse(raw); } catch { }
                r.code = DreameText.str(data?["code"]);
                r.msg = DreameText.str(data?["message"]);
                r.success = data?["success"]?.Type == JTokenType.Boolean ? (bool)data["success"] : false;

                if (r.status == 401 || r.status == 403 || r.code == "40005")
                {
                    r.auth = true; r.error = "the cloud line is not signed in";
                    return r;
                }

                // A refused request is still answered; its data is kept when
                // there is any, so the caller can read past the refusal.
                if (data == null || (r.code.Length > 0 && r.code != "0"))
                {
                    r.error = $"the cloud refused (HTTP {r.status}, code {r.code}, \"{r.msg}\")";
                    if (data != null && data["data"] != null) r.json = data;
                    return r;
                }

                r.json = data;
            }
            catch (Exception e)
            {
                onException?.Invoke("Dreame cloud", e);
                r.error = e.Message;
            }
            return r;
        }

        /// <summary>
        /// The body's fields sorted by name and joined as "k=v&amp;...", which
        /// a request is signed over. Objects nest in brackets, lists appear only
        /// at the top level as sorted JSON.
        /// </summary>
        public static string splice(JObject o, bool top)
        {
            var parts = new List<string>();
            foreach (var p in o.Properties().OrderBy(x => x.Name, StringComparer.Ordinal))
            {
                var v = p.Value;
                switch (v.Type)
                {
                    case JTokenType.Object:
                        var inner = splice((JObject)v, false);
                        parts.Add(inner.Length > 0 ? $"{p.Name}[{inner}]" : $"{p.Name}[object Object]");
                        break;
                    case JTokenType.Array:
                        if (top) parts.Add(p.Name + "=" + sorted(v).ToString(Formatting.None));
                        break;
                    case JTokenType.Boolean:
                        parts.Add(p.Name + "=" + ((bool)v ? "True" : "False"));
                        break;
                    case JTokenType.Null:
                        parts.Add(p.Name + "=null");
                        break;
                    default:
                        parts.Add(top ? p.Name + "=" + DreameText.str(v) : p.Name + "=" + v.ToString(Formatting.None));
                        break;
                }
            }
            return string.Join("&", parts);
        }

        /// <summary>A copy with the keys of every object inside sorted.</summary>
        private static JToken sorted(JToken t)
        {
            if (t is JObject o) return new JObject(o.Properties().OrderBy(p => p.Name, StringComparer.Ordinal).Select(p => new JProperty(p.Name, sorted(p.Value))));
            if (t is JArray a) return new JArray(a.Select(sorted));
            return t.DeepClone();
        }

        public static string md5(string s)
        {
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", string.Empty).ToLowerInvariant();
        }

        private SOLNOTECHttp gettingHttp()
        {
            if (disposed) return null;
            if (http == null) { http = new SOLNOTECHttp(false, true); http.onConsole = onConsole; http.onException = onException; http.Link("cloud.example", timeout, "https"); }
            return http;
        }

        private SOLNOTECHttp gettingMapsHost()
        {
            if (disposed) return null;
            if (mapHost == null) { mapHost = new SOLNOTECHttp(false, true); mapHost.onConsole = onConsole; mapHost.onException = onException; mapHost.Link("files.cloud.example", timeout, "https"); mapHost.AddDefaultHeader("Accept-Encoding", "gzip"); }
            return mapHost;
        }

        public void Dispose()
        {
            onConsole?.Invoke("Dreame.Dispose");
            disposed = true;
            lock (sync) { http?.Dispose(); mapHost?.Dispose(); }
            http = null;
            mapHost = null;
        }
    }
}
