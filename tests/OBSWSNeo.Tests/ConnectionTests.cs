using System;
using System.Threading;
using Xunit;

namespace OBSWSNeo.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void Connect_RightPasswordIsAccepted_WrongOneIsClosed()
        {
            var obs = Host.Connect();
            Assert.True(obs.isConnected);
            obs.Dispose();

            var connected = new ManualResetEventSlim();
            var disconnected = new ManualResetEventSlim();
            var refused = new OBSWebSokcet { Address = Host.Address, Password = "wrong" + Host.Password };
            refused.onConnected = () => connected.Set();
            refused.onDisconnected = () => disconnected.Set();
            refused.Connect();
            Assert.True(disconnected.Wait(TimeSpan.FromSeconds(10)), "onDisconnected did not fire");
            Assert.False(connected.IsSet);
            Assert.False(refused.isConnected);
        }
    }
}
