/*
 * Exercises Board end to end against the device held by the shared StandIn fixture at
 * StandIn.HOST. It covers opening and identity checks, stored settings, ping, voltage reports,
 * pauses and port discovery. Several tests change the fixture's device (product id, firmware
 * version, voltages) and put back the defaults in a finally block, because the next test reuses
 * the same device. Two tests reach the internal types NetworkPort and UsbCdcPorts through
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using brabevex.SpiMaster;
using Microsoft.Win32;
using Xunit;

namespace brabevex.Tests
{
    /// <summary>
    /// Sharing the "board" collection with FlashTests keeps xUnit from running these classes in
    /// parallel, so no two tests talk to the one device at the same time.
    /// </summary>
    [Collection("board")]
    public class BoardTests
    {
        readonly StandIn m_stand_in;

        /// <summary>
        /// xUnit passes in the StandIn instance, the same one for every test in the collection.
        /// </summary>
        public BoardTests(StandIn stand_in)
        {
            m_stand_in = stand_in;
        }

        [Fact]
        public void OpenReadsVersionAndSerialNumber()
        {
            using (Board board = new Board(StandIn.HOST))
            {
                // 0.15 is the version that the refusal test restores in its finally block, so this
                // holds whatever order the tests run in.
                Assert.Equal(new Version(0, 15), board.FirmwareVersion);
                Assert.Equal(m_stand_in.Device.SerialNumber, board.SerialNumber);
                Assert.Equal(StandIn.HOST, board.Port);
                Assert.Equal(6, board.Gpio.Count);
            }
        }

        [Fact]
        public void OpenRefusesOtherProductsAndFirmwareVersions()
        {
            try
            {
                // A product id other than "SPI" makes the constructor throw a plain Exception, not
                // a FirmwareVersionException.
                m_stand_in.Device.ProductId = "I2C";
                Assert.Equal("Device is not a SPI Master.", Assert.Throws<Exception>(() => new Board(StandIn.HOST)).Message);

                m_stand_in.Device.ProductId = "SPI";
                // 0.15 opens, while both the older 0.14 and the newer 1.0 are refused.
                m_stand_in.Device.FirmwareVersion = new Version(0, 14);
                Assert.Throws<FirmwareVersionException>(() => new Board(StandIn.HOST));

                m_stand_in.Device.FirmwareVersion = new Version(1, 0);
                Assert.Throws<FirmwareVersionException>(() => new Board(StandIn.HOST));
            }
            finally
            {
                // Restoring here, even after a failed assert, keeps later tests from opening a
                // device that refuses them.
                m_stand_in.Device.ProductId = "SPI";
                m_stand_in.Device.FirmwareVersion = new Version(0, 15);
            }
        }

        [Fact]
        public void StoredSettingsAreWrittenAndReadBack()
        {
            // The values are written through one Board and read through a fresh one, so they must
            // be kept on the device and not in the Board object.
            using (Board board = new Board(StandIn.HOST))
            {
                // Exactly 16 characters; the 17-character name in the next test is refused, so 16
                // is the limit.
                board.DeviceName = "Bench 16 chars!!";
                board.LoginName = "operator";
                board.LoginPassword = "secret";
                board.SetStaticNetworkConfiguration(IPAddress.Parse("10.1.2.3"), IPAddress.Parse("255.255.0.0"), IPAddress.Parse("10.1.0.1"));
            }
            using (Board board = new Board(StandIn.HOST))
            {
                Assert.Equal("Bench 16 chars!!", board.DeviceName);
                Assert.Equal("operator", board.LoginName);
                Assert.Equal("secret", board.LoginPassword);
                IPAddress addr, netmask, gateway;
                board.GetStaticNetworkConfiguration(out addr, out netmask, out gateway);
                Assert.Equal("10.1.2.3 255.255.0.0 10.1.0.1", addr + " " + netmask + " " + gateway);

                // Switching to automatic configuration makes the stored static address read back
                // as IPAddress.Any, that is 0.0.0.0.
                board.SetAutoNetworkConfiguration();
                board.GetStaticNetworkConfiguration(out addr, out netmask, out gateway);
                Assert.Equal(IPAddress.Any, addr);
            }
        }

        [Fact]
        public void StoredSettingsRefuseInvalidValues()
        {
            using (Board board = new Board(StandIn.HOST))
            {
                // Nine characters are too many for login name and password, while the 8-character
                // "operator" is accepted as a name. Static configuration takes only IPv4, so the
                // IPv6 loopback address is refused.
                Assert.Throws<ArgumentException>(() => board.DeviceName = new string('x', 17));
                Assert.Throws<ArgumentException>(() => board.LoginName = "123456789");
                Assert.Throws<ArgumentException>(() => board.LoginPassword = "123456789");
                Assert.Throws<ArgumentException>(() => board.SetStaticNetworkConfiguration(IPAddress.IPv6Loopback, IPAddress.Parse("255.0.0.0"), IPAddress.Any));
            }
        }

        [Fact]
        public void UserFriendlySerialNumberIsNotSetUntilWritten()
        {
            using (Board board = new Board(StandIn.HOST))
            {
                // A fresh device has no user-friendly serial number, so the getter throws a
                // DeviceException carrying ErrorCode.NOT_SET instead of returning a value.
                DeviceException e = Assert.Throws<DeviceException>(() => board.UserFriendlySerialNumber);
                Assert.Equal(ErrorCode.NOT_SET, e.ErrorCode);
                Assert.Equal("The SPI Master reports a \"not set\" error.", e.Message);

                // The setter refuses zero, while 0x12345678 reads back unchanged.
                Assert.Throws<ArgumentException>(() => board.UserFriendlySerialNumber = 0);
                board.UserFriendlySerialNumber = 0x12345678;
                Assert.Equal(0x12345678u, board.UserFriendlySerialNumber);
            }
        }

        [Fact]
        public void PingEchoesItsData()
        {
            using (Board board = new Board(StandIn.HOST))
            {
                // Ping works with its default data and with 256 bytes covering every byte value;
                // 257 bytes exceed the limit and throw ArgumentException.
                board.Ping();
                board.Ping(Enumerable.Range(0, 256).Select(i => (byte)i).ToArray());
                Assert.Throws<ArgumentException>(() => board.Ping(new byte[257]));
            }
        }

        [Fact]
        public void VoltagesFollowTheReportsAndChangesAboveTheThresholdRaiseAnEvent()
        {
            // Set before opening, so the first report the Board receives already holds 3300 for
            // Vcc and 0 on both ADC inputs.
            m_stand_in.Device.SetVoltages(3300, 0, 0);
            using (Board board = new Board(StandIn.HOST))
            {
                // Voltages arrive asynchronously in reports, so the test polls with WaitUntil for
                // up to 2000 ms rather than reading at once.
                Assert.True(StandIn.WaitUntil(() => board.VoltageVcc == 3300 && board.VoltageAdc1 == 0, 2000));
                int events = 0;
                // The handler may run on a thread other than the test's, hence Interlocked.
                board.VoltagesChanged += (sender, e) => Interlocked.Increment(ref events);

                // A rise of VoltagesChangedThreshold - 20 on ADC1 stays below the threshold: the
                // property follows it, but no event may be raised.
                m_stand_in.Device.SetVoltages(3300, (ushort)(board.VoltagesChangedThreshold - 20), 0);
                Assert.True(StandIn.WaitUntil(() => board.VoltageAdc1 != 0, 2000));
                // Gives a wrongly raised event time to arrive before events is checked.
                Thread.Sleep(250);
                Assert.Equal(0, events);

                // This larger change raises the event, and by then both new ADC values are
                // readable from the Board.
                m_stand_in.Device.SetVoltages(3300, 2500, 1000);
                Assert.True(StandIn.WaitUntil(() => events == 1, 2000));
                Assert.Equal(2500, board.VoltageAdc1);
                Assert.Equal(1000, board.VoltageAdc2);
            }
        }

        [Fact]
        public void PauseBlocksForItsTime()
        {
            using (Board board = new Board(StandIn.HOST))
            {
                Stopwatch watch = Stopwatch.StartNew();
                // Pause(1) must block for at least about 950 ms, with 5000 ms as the upper bound.
                board.Pause(1);
                Assert.InRange(watch.ElapsedMilliseconds, 950, 5000);
            }
        }

        [Fact]
        public void PauseAsyncReturnsAtOnceAndRaisesPauseCompleted()
        {
            using (Board board = new Board(StandIn.HOST))
            using (ManualResetEvent completed = new ManualResetEvent(false))
            {
                // If the Assert in this handler fails, completed is never set, so the WaitOne
                // below times out and the test fails there.
                board.PauseCompleted += (sender, e) => { Assert.Equal(ErrorCode.OK, e.Error); completed.Set(); };
                Stopwatch watch = Stopwatch.StartNew();
                // PauseAsync must return within 500 ms, while the completion event still comes no
                // earlier than about one second after the start.
                board.PauseAsync(1);
                Assert.True(watch.ElapsedMilliseconds < 500);
                Assert.True(completed.WaitOne(5000));
                Assert.InRange(watch.ElapsedMilliseconds, 950, 5000);
            }
        }

        [Fact]
        public void AvailablePortsListsTheStandIn()
        {
            // AvailablePorts must list the fixture's host address among the ports it finds.
            Assert.Contains(StandIn.HOST, Board.AvailablePorts);
        }

        [Fact]
        public void ANetworkPortClosedByThePeerEndsItsReadLoopAndReportsItself()
        {
            // A second loopback address, since the stand-in holds 127.0.0.1:3030.
            TcpListener peer = new TcpListener(IPAddress.Parse("127.0.0.2"), 3030);
            // Listening starts before the port is created, so the port's connection attempt finds
            // a peer.
            peer.Start();
            try
            {
                // NetworkPort is internal, so it is looked up by name and created through
                // reflection, with the host address as its only argument.
                Type type = typeof(Board).Assembly.GetType("brabevex.Stm32.NetworkPort");
                object port = Activator.CreateInstance(type, "127.0.0.2");
                int events = 0;
                EventHandler<System.EventArgs> counter = (sender, e) => Interlocked.Increment(ref events);
                type.GetEvent("DataReceived").AddEventHandler(port, counter);

                // Accepting waits for the port to connect, and closing at once makes the peer end
                // the connection.
                peer.AcceptTcpClient().Close();
                // Gives the port's read loop time to see the closed connection.
                Thread.Sleep(300);

                // At most one DataReceived may fire for the close, and afterwards the port must
                // report itself closed.
                Assert.InRange(events, 0, 1);
                Assert.False((bool)type.GetProperty("IsOpen").GetValue(port));
                ((IDisposable)port).Dispose();
            }
            finally
            {
                peer.Stop();
            }
        }

        [Fact]
        public void UsbPortNamesComeFromTheBracketsOfTheFriendlyNames()
        {
            // The USB ports are looked up in the registry (Mono keeps it in files); an id that no
            // real device uses.
            const string KEY = @"SYSTEM\CurrentControlSet\Enum\USB\VID_F00D&PID_BEEF";
            // Creates one device instance, "1", under that id, with a friendly name that carries
            // the port name in brackets.
            RegistryKey key = Registry.LocalMachine.CreateSubKey(KEY + @"\1");
            key.SetValue("FriendlyName", "Virtual COM Port (COM7)");
            key.Close();
            try
            {
                // GetNameOfInstalledUsbCdcPorts is static on an internal type, so it is invoked
                // with a null target and with the vendor and product ids passed as uint.
                MethodInfo names = typeof(Board).Assembly.GetType("brabevex.Stm32.UsbCdcPorts").GetMethod("GetNameOfInstalledUsbCdcPorts");
                // The name is taken from inside the brackets, giving COM7. A result that is not a
                // List<string> becomes null through as and fails the comparison.
                Assert.Equal(new[] { "COM7" }, names.Invoke(null, new object[] { 0xF00Du, 0xBEEFu }) as List<string>);
            }
            finally
            {
                // DeleteSubKeyTree removes the id key together with the instance key beneath it.
                Registry.LocalMachine.DeleteSubKeyTree(KEY);
            }
        }
    }
}
