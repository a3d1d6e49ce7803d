using System;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

// The library's socket is static, shared by every instance: no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OBSWSNeo.Tests
{
    /// <summary>
    /// The OBS that host/with-obs started, and what the tests share to reach it.
    /// </summary>
    internal static class Host
    {
        public static readonly string Address = Environment.GetEnvironmentVariable("OBS_WS_ADDRESS") ?? "ws://127.0.0.1:4455";
        public static readonly string Password = Environment.GetEnvironmentVariable("OBS_WS_PASSWORD") ?? "";
        public static readonly string Dir = Environment.GetEnvironmentVariable("OBS_HOST_DIR") ?? "";

        /// <summary>
        /// A client that OBS has accepted: onConnected has fired.
        /// </summary>
        public static OBSWebSokcet Connect()
        {
            var connected = new ManualResetEventSlim();
            var obs = new OBSWebSokcet { Address = Address, Password = Password };
            obs.onConnected = () => connected.Set();
            obs.Connect();
            Assert.True(connected.Wait(TimeSpan.FromSeconds(10)), "onConnected did not fire");
            return obs;
        }

        /// <summary>
        /// Polls until the condition holds, for at most the seconds given; false if it never did.
        /// </summary>
        public static bool Until(Func<bool> condition, int seconds = 15)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
            {
                if (condition()) return true;
            }
            return false;
        }

        /// <summary>
        /// Reads OBS itself over a connection of the test's own: Hello, Identify, one request (op 6)
        /// and its reply (op 7), whose responseData this returns.
        /// </summary>
        public static JObject Request(string requestType, JObject requestData = null)
        {
            using (var socket = new ClientWebSocket())
            {
                socket.ConnectAsync(new Uri(Address), CancellationToken.None).Wait();
                var auth = Receive(socket)["d"]["authentication"];
                Func<string, string> hash = text => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
                Send(socket, 1, new JObject
                {
                    ["rpcVersion"] = 1,
                    ["eventSubscriptions"] = 0,
                    ["authentication"] = hash(hash(Password + auth["salt"]) + auth["challenge"])
                });
                Receive(socket);
                Send(socket, 6, new JObject
                {
                    ["requestType"] = requestType,
                    ["requestId"] = "test",
                    ["requestData"] = requestData ?? new JObject()
                });
                return (JObject)Receive(socket)["d"]["responseData"];
            }
        }

        private static void Send(ClientWebSocket socket, int op, JObject d)
        {
            var bytes = Encoding.UTF8.GetBytes(new JObject { ["op"] = op, ["d"] = d }.ToString());
            socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        }

        private static JObject Receive(ClientWebSocket socket)
        {
            var buffer = new byte[65536];
            var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            return JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
        }
    }
}
