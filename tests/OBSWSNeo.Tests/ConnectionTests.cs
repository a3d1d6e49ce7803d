/*
 * xUnit tests of connection lifetime against the running OBS that Host reaches: password
 * acceptance and refusal, an address that is not a URI, and Disconnect and Dispose. Each test
 * judges the outcome by the onConnected and onDisconnected callbacks, signalled into events or
 * flags, and by isConnected.
 */
using System;
using System.IO;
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
            // The prefix makes sure the password differs from the one OBS expects.
            var refused = new OBSWebSokcet { Address = Host.Address, Password = "wrong" + Host.Password };
            refused.onConnected = () => connected.Set();
            refused.onDisconnected = () => disconnected.Set();
            refused.Connect();
            // A refused client must show up only as onDisconnected within ten seconds, with
            // onConnected never firing.
            Assert.True(disconnected.Wait(TimeSpan.FromSeconds(10)), "onDisconnected did not fire");
            Assert.False(connected.IsSet);
            Assert.False(refused.isConnected);
        }

        [Fact]
        public void Connect_AddressThatIsNoUri_PrintsAndStaysDisconnected()
        {
            var printed = new StringWriter();
            var stdout = Console.Out;
            var obs = new OBSWebSokcet { Address = "no uri", Password = Host.Password };
            // Output is redirected after construction and restored in finally, so a throwing
            // Connect cannot leave later tests writing into the StringWriter.
            Console.SetOut(printed);
            try
            {
                obs.Connect();
            }
            finally
            {
                Console.SetOut(stdout);
            }
            // Only requires that something was printed, not any particular text.
            Assert.NotEqual("", printed.ToString());
            Assert.False(obs.isConnected);
            obs.Dispose();
        }

        [Fact]
        public void Disconnect_FiresOnDisconnected_AndDisposeClosesTheSocket()
        {
            var disconnected = false;
            var obs = Host.Connect();
            obs.onDisconnected = () => disconnected = true;
            obs.Disconnect();
            // This is checked at once with no wait, so onDisconnected must have run before
            // Disconnect returned.
            Assert.True(disconnected);
            Assert.False(obs.isConnected);
            obs.Dispose();

            // The second half checks that Dispose alone, without Disconnect, leaves isConnected
            // false.
            obs = Host.Connect();
            obs.Dispose();
            Assert.False(obs.isConnected);
        }
    }
}
