using System;
using System.Threading;
using BrabevexResponseExtension;
using Xunit;

namespace brabevex.Tests
{
    [Collection("board")]
    public class ResponseExtensionTests
    {
        readonly StandIn m_stand_in;

        public ResponseExtensionTests(StandIn stand_in)
        {
            m_stand_in = stand_in;
            m_stand_in.ReleaseInputs();
        }

        /// <summary>
        /// Acquires the stand-in as the host does, through the enumerator and the interfaces.
        /// </summary>
        static IActiveResponseDevice Acquire()
        {
            IResponseDeviceEnumerator enumerator = new BrabevexResponseDeviceEnumerator();
            Assert.Equal(1u, enumerator.getDeviceCount());
            return enumerator.getDevice(0).acquire(1, 1);
        }

        /// <summary>
        /// room goes in as the buffer size and comes back as the number of responses written, so
        /// the result array is sized after the call; for example, room 5 with two queued responses
        /// returns two indexes.
        /// </summary>
        static uint[] Drain(IActiveResponseDevice active, uint room)
        {
            ResponseInfo[] data = new ResponseInfo[room];
            active.getResponseData(data, ref room);
            uint[] buttons = new uint[room];
            for (int i = 0; i < room; i++) buttons[i] = data[i].buttonIndex;
            return buttons;
        }

        [Fact]
        public void EnumeratorFindsTheStandInAndHandsOutOneDevicePerPort()
        {
            IResponseDeviceEnumerator enumerator = new BrabevexResponseDeviceEnumerator();
            Assert.Equal(1u, enumerator.getDeviceCount());
            IResponseDevice device = enumerator.getDevice(0);
            Assert.Equal("brabevex SPI Master: 127.0.0.1", device.getName());
            // The enumerator hands out the same device object each time it is asked for index 0.
            Assert.Same(device, enumerator.getDevice(0));

            // An index past the count throws ArgumentException and leaves its message readable
            // through getLastError.
            Assert.Throws<ArgumentException>(() => enumerator.getDevice(1));
            Assert.Equal("The specified device does not exist.", enumerator.getLastError());
        }

        [Fact]
        public void DeviceNamesItsButtonsAndAxes()
        {
            IResponseDevice device = new BrabevexResponseDevice(StandIn.HOST);
            string[] names = new string[20];
            uint size = (uint)names.Length;
            // size is the capacity going in and the count written coming out. There are twelve
            // names, two per pin, and the second of each is marked (up), so index 11 is 5 * 2 + 1.
            // With room for three, the list is cut after the third name.
            device.getButtonNames(names, ref size);
            Assert.Equal(device.getButtonCount(), size);
            Assert.Equal(12u, size);
            Assert.Equal("Button 0", names[0]);
            Assert.Equal("Button 5 (up)", names[11]);

            size = 3;
            device.getButtonNames(names = new string[3], ref size);
            Assert.Equal(new[] { "Button 0", "Button 0 (up)", "Button 1" }, names);

            uint axes;
            AxisType type;
            device.getAxisCount(out axes, out type);
            Assert.Equal(AxisType.AT_ABSOLUTE, type);
            names = new string[5];
            size = 5;
            device.getAxisNames(names, ref size);
            Assert.Equal(axes, size);
            // Only the two axis names are written; the other slots keep null.
            Assert.Equal(new[] { "Axis 0", "Axis 1", null, null, null }, names);
        }

        [Fact]
        public void AcquireOpensTheBoardOnceAndReturnsTheSameActiveDevice()
        {
            IResponseDevice device = new BrabevexResponseDeviceEnumerator().getDevice(0);
            IActiveResponseDevice active = device.acquire(1, 1);
            Assert.Same(active, device.acquire(0, 0));
            Assert.Equal("brabevex SPI Master: 127.0.0.1", active.getName());

            IResponseDevice missing = new BrabevexResponseDevice("127.0.0.2");
            // A host with no board behind it makes acquire throw and leaves a non-empty last
            // error.
            Assert.ThrowsAny<Exception>(() => missing.acquire(1, 1));
            Assert.NotEqual("", missing.getLastError());
        }

        [Fact]
        public void PressAndReleaseOfAPinBecomeTwoButtons()
        {
            IActiveResponseDevice active = Acquire();
            m_stand_in.Device.SetInput(1, true);
            Assert.True(StandIn.WaitUntil(() => active.getResponseCount() == 1, 1000));
            m_stand_in.Device.SetInput(1, false);
            Thread.Sleep(40);
            Assert.Equal(1u, active.getResponseCount());
            Assert.True(StandIn.WaitUntil(() => active.getResponseCount() == 2, 1000));
            // Pin p maps to button 2p on rising and 2p + 1 on falling, so pin 1 gives 2 then 3.
            // The release shows up more than 40 ms after the fall but within a second.
            Assert.Equal(new uint[] { 2, 3 }, Drain(active, 5));
            Assert.Equal(0u, active.getResponseCount());
        }

        [Fact]
        public void ResponsesLeftOverStayQueuedUntilClearedOrTaken()
        {
            IActiveResponseDevice active = Acquire();
            m_stand_in.Device.SetInput(0, true);
            m_stand_in.Device.SetInput(4, true);
            m_stand_in.Device.SetInput(5, true);
            Assert.True(StandIn.WaitUntil(() => active.getResponseCount() == 3, 1000));

            Assert.Equal(new uint[] { 0 }, Drain(active, 1));
            // Responses leave in arrival order: a one-slot drain takes pin 0's button 0, and pins
            // 4 and 5 follow as 8 and 10.
            Assert.Equal(new uint[] { 8, 10 }, Drain(active, 2));

            m_stand_in.Device.SetInput(2, true);
            Assert.True(StandIn.WaitUntil(() => active.getResponseCount() == 1, 1000));
            // clearResponseData drops the queued press of pin 2 without returning it.
            active.clearResponseData();
            Assert.Equal(0u, active.getResponseCount());
        }

        [Fact]
        public void AxisPositionsFollowTheAdcVoltages()
        {
            IActiveResponseDevice active = Acquire();
            m_stand_in.Device.SetVoltages(3300, 2500, 1000);
            double[] positions = new double[5];
            uint count = 5;
            Assert.True(StandIn.WaitUntil(() => { active.pollAxisPositions(positions, ref count); return positions[1] != 0; }, 2000));
            Assert.Equal(2u, count);
            // Only two axes exist, so count comes back as 2 and the last three slots stay zero;
            // the loop above waits until the second axis leaves zero.
            Assert.Equal(new[] { 0.5, 0.2, 0, 0, 0 }, positions);

            count = 0;
            active.pollAxisChanges(positions, ref count);
            Assert.Equal(0u, count);
        }
    }
}
