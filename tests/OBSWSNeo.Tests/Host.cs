using System;
using System.Threading;
using OBSWSNeo;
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
    }
}
