/*
 * Tests DreameMqtt against an in-process MQTTnet broker on a free loopback port, which accepts
 * only user "U" with password "T". Each test links a client with a DreameSession and an owner
 * name. The first test injects messages on the robot's status topic and expects only
 * properties_changed to reach onChanged. It then stops the broker and expects onReady to report
 * true and then false. The second test links with a stale token and expects Link to fail and
 * onRefused to be called once.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using Xunit;

namespace Dreame.Tests {

    public class DreameMqttTests : IDisposable {

        private readonly MqttServer server;
        private readonly string address;
        private readonly DreameRobotInfo robot = new DreameRobotInfo { did = "d1", model = "dreame.robot.r2228" };

        // a broker on loopback that takes only uid "U" with token "T"
        public DreameMqttTests() {
            // Binding to port 0 lets the OS pick a free port, which is read and released so the
            // broker can bind it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            address = "127.0.0.1:" + port;
            server = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(port).Build());
            // Any reason code other than success makes the broker refuse the CONNECT, which is how
            // bad credentials are produced.
            server.ValidatingConnectionAsync += e => {
                if (e.UserName != "U" || e.Password != "T") {
                    e.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
                }
                return Task.CompletedTask;
            };
            // Blocks until the broker listens, so Link in a test never races the start.
            server.StartAsync().Wait();
        }

        public void Dispose() {
            server.Dispose();
        }

        private Task publish(string topic, string method) {
            // The value 55 sits in the first params entry, which the test reads back as
            // p[0]["value"].
            string payload = "{\"id\":1,\"data\":{\"id\":1,\"method\":\"" + method + "\",\"params\":[{\"siid\":3,\"piid\":1,\"value\":55}]}}";
            // The message reaches subscribers as though published by a client with id "cloud".
            return server.InjectApplicationMessage(new InjectedMqttApplicationMessage(new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload).Build()) { SenderClientId = "cloud" });
        }

        [Fact]
        public async Task ChangesArriveAndDropIsTold() {
            List<string> changed = new List<string>();
            List<bool> ready = new List<bool>();
            ManualResetEventSlim got = new ManualResetEventSlim(), dropped = new ManualResetEventSlim();
            using (DreameMqtt mqtt = new DreameMqtt()) {
                mqtt.onChanged = (did, p) => { changed.Add(did + " " + p[0]["value"]); got.Set(); };
                mqtt.onReady = b => { ready.Add(b); if (!b) dropped.Set(); };

                // The subscribed topic is built from did, owner name, model and region, matching
                // the topic published to below.
                Assert.True(mqtt.Link(address, robot, new DreameSession { uid = "U", token = "T", region = "eu" }, "owner"));
                // The "other" message comes first. If it were passed on, changed would hold two
                // entries and the assert below would fail.
                await publish("/status/d1/owner/dreame.robot.r2228/eu/", "other");
                await publish("/status/d1/owner/dreame.robot.r2228/eu/", "properties_changed");
                Assert.True(got.Wait(5000));
                Assert.Equal(new[] { "d1 55" }, changed);

                // Stopping the broker drops the client's connection, which must call onReady with
                // false.
                await server.StopAsync();
                Assert.True(dropped.Wait(5000));
                Assert.Equal(new[] { true, false }, ready);
            }
        }

        [Fact]
        public void BadCredentialsAreRefused() {
            List<string> refused = new List<string>();
            using (DreameMqtt mqtt = new DreameMqtt()) {
                mqtt.onRefused = refused.Add;
                // Token "old" fails the broker's check, so Link returns false instead of throwing.
                Assert.False(mqtt.Link(address, robot, new DreameSession { uid = "U", token = "old", region = "eu" }, "owner"));
                Assert.Single(refused);
            }
        }
    }
}
