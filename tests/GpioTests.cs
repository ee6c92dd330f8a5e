using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using brabevex.SpiMaster;
using Xunit;

namespace brabevex.Tests
{
    /// <summary>
    /// Joins the collection whose fixture supplies one StandIn to every class in it, so these tests
    /// run one at a time against the same device.
    /// </summary>
    [Collection("board")]
    public class GpioTests
    {
        /// <summary>
        /// Short aliases keep the six-entry arrays readable; X is what the board shows where a
        /// level does not apply, such as input pins in Outputs or output pins in Inputs.
        /// </summary>
        const Gpio.Direction IN = Gpio.Direction.INPUT;
        const Gpio.Direction OUT = Gpio.Direction.OUTPUT_PUSH_PULL;
        const Gpio.Level X = Gpio.Level.DONT_CARE;
        const Gpio.Level H = Gpio.Level.HIGH;
        const Gpio.Level L = Gpio.Level.LOW;

        readonly StandIn m_stand_in;

        public GpioTests(StandIn stand_in)
        {
            m_stand_in = stand_in;
            // Inputs left high by an earlier test would otherwise leak into Inputs and change
            // reports; every test here assumes all six pins start low.
            m_stand_in.ReleaseInputs();
        }

        [Fact]
        public void DirectionsAreWrittenAndReadBack()
        {
            using (Board board = new Board(StandIn.HOST))
            {
                Assert.Equal(new[] { IN, IN, IN, IN, IN, IN }, board.Gpio.Directions);
                Assert.All(board.Gpio.AllowedDirections, d => Assert.Equal(Gpio.AllowedDirection.INPUT_OUTPUT, d));

                board.Gpio.Directions = new[] { OUT, IN, Gpio.Direction.OUTPUT_OPEN_DRAIN, IN, IN, IN };
                // Only pin 5 changes, so the read back is the earlier array with its last entry
                // replaced.
                board.Gpio.SetDirection(5, OUT);
                Assert.Equal(new[] { OUT, IN, Gpio.Direction.OUTPUT_OPEN_DRAIN, IN, IN, OUT }, board.Gpio.Directions);
            }
        }

        [Fact]
        public void DirectionsThePinsDoNotAllowAreRefused()
        {
            using (Board board = new Board(StandIn.HOST))
            {
                // An undefined direction value is refused with a DeviceException carrying
                // INVALID_ARGUMENT, while a two-entry array or pin 6 of six fails with
                // ArgumentException instead.
                DeviceException e = Assert.Throws<DeviceException>(() => board.Gpio.SetDirection(0, (Gpio.Direction)3));
                Assert.Equal(ErrorCode.INVALID_ARGUMENT, e.ErrorCode);
                Assert.Throws<ArgumentException>(() => board.Gpio.Directions = new[] { IN, IN });
                Assert.Throws<ArgumentException>(() => board.Gpio.SetDirection(6, IN));
            }
        }

        [Fact]
        public void OutputsAreSetOnOutputPinsOnly()
        {
            using (Board board = new Board(StandIn.HOST))
            {
                board.Gpio.Directions = new[] { OUT, OUT, IN, IN, IN, IN };
                board.Gpio.Outputs = new[] { H, L, X, X, X, X };
                board.Gpio.SetOutput(1, H);
                Assert.Equal(new[] { H, H, X, X, X, X }, board.Gpio.Outputs);

                board.Gpio.SetOutput(0, L);
                Assert.Equal(new[] { L, H, X, X, X, X }, board.Gpio.Outputs);

                // Pin 2 is an input, and DONT_CARE is no level for an output pin, so both calls
                // throw.
                Assert.Throws<ArgumentException>(() => board.Gpio.SetOutput(2, H));
                Assert.Throws<ArgumentException>(() => board.Gpio.SetOutput(0, X));
            }
        }

        [Fact]
        public void InputsReadTheOutsideLevels()
        {
            using (Board board = new Board(StandIn.HOST))
            {
                board.Gpio.SetDirection(0, OUT);
                m_stand_in.Device.SetInput(0, true);
                m_stand_in.Device.SetInput(3, true);
                // Output pin 0 reads X even though its outside level was set high; of the inputs
                // only pin 3 reads H.
                Assert.Equal(new[] { X, L, L, H, L, L }, board.Gpio.Inputs);
            }
        }

        [Fact]
        public void InputChangedReportsTheLevelsWhileReportingIsOn()
        {
            using (Board board = new Board(StandIn.HOST))
            {
                List<Gpio.Level[]> reports = new List<Gpio.Level[]>();
                board.Gpio.InputChanged += (sender, e) => { lock (reports) reports.Add((Gpio.Level[])e.Data); };
                board.Gpio.SetDirection(5, OUT);

                // Reporting starts off: a change to pin 2, given 200 ms, produces no report.
                m_stand_in.Device.SetInput(2, true);
                Thread.Sleep(200);
                Assert.Empty(reports);
                Assert.False(board.Gpio.InputReporting);

                board.Gpio.InputReporting = true;
                Assert.True(board.Gpio.InputReporting);
                m_stand_in.Device.SetInput(2, false);
                m_stand_in.Device.SetInput(4, true);
                Assert.True(StandIn.WaitUntil(() => { lock (reports) return reports.Count == 2; }, 2000));
                // Each change gives one report: pin 2 falling leaves all inputs L, then pin 4
                // rising shows H; output pin 5 is X in both.
                Assert.Equal(new[] { L, L, L, L, L, X }, reports[0]);
                Assert.Equal(new[] { L, L, L, L, H, X }, reports[1]);
            }
        }

        [Fact]
        public void InputWaitReturnsOnceTheInputsMatchAndTimesOutOtherwise()
        {
            using (Board board = new Board(StandIn.HOST))
            {
                ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(100); m_stand_in.Device.SetInput(1, true); });
                Stopwatch watch = Stopwatch.StartNew();
                board.Gpio.InputWait(2000, 1, H);
                // Pin 1 goes high about 100 ms after the work item is queued, so the wait must
                // return after that yet well inside its 2000 ms timeout.
                Assert.InRange(watch.ElapsedMilliseconds, 80, 1900);

                // Any one of the two matches, but not both.
                board.Gpio.InputWait(100, new[] { X, H, H, X, X, X }, false);
                // Pin 1 is high and pin 2 low, so matching any passes while matching all times out
                // with TIMEOUT.
                DeviceException e = Assert.Throws<DeviceException>(() => board.Gpio.InputWait(100, new[] { X, H, H, X, X, X }, true));
                Assert.Equal(ErrorCode.TIMEOUT, e.ErrorCode);

                board.Gpio.SetDirection(0, OUT);
                Assert.Throws<ArgumentException>(() => board.Gpio.InputWait(100, 0, H));
            }
        }

        [Fact]
        public void InputWaitAsyncRaisesInputWaitCompleted()
        {
            using (Board board = new Board(StandIn.HOST))
            {
                List<ErrorCode> results = new List<ErrorCode>();
                board.Gpio.InputWaitCompleted += (sender, e) => { lock (results) results.Add(e.Error); };

                board.Gpio.InputWaitAsync(2000, 3, H);
                Thread.Sleep(100);
                Assert.Empty(results);
                m_stand_in.Device.SetInput(3, true);
                board.Gpio.InputWaitAsync(50, 3, L);
                Assert.True(StandIn.WaitUntil(() => { lock (results) return results.Count == 2; }, 3000));
                // The 2000 ms wait for pin 3 high completes with OK once the pin rises; the 50 ms
                // wait for it to be low then times out, and the results arrive in that order.
                Assert.Equal(new[] { ErrorCode.OK, ErrorCode.TIMEOUT }, results.ToArray());
            }
        }

        [Fact]
        public void DebounceReportsADepartureAtOnceAndHoldsAQuickReturnForTheDeadTime()
        {
            using (Board board = new Board(StandIn.HOST))
            using (DebounceGpio debounce = new DebounceGpio(board))
            {
                debounce.DeadTime = TimeSpan.FromMilliseconds(300);
                List<string> changes = new List<string>();
                Stopwatch watch = new Stopwatch();
                debounce.LevelChanged += (sender, e) => { lock (changes) changes.Add(e.Pin + " " + e.Level + " " + watch.ElapsedMilliseconds); };

                watch.Start();
                // With DeadTime at 300 ms, the rise of pin 4 is reported within 250 ms. The fall
                // right after it is still unreported 150 ms later, and Levels[4] stays HIGH. The
                // LOW report carries a watch time of 300 ms or more.
                m_stand_in.Device.SetInput(4, true);
                Assert.True(StandIn.WaitUntil(() => { lock (changes) return changes.Count == 1; }, 250));
                Assert.StartsWith("4 HIGH", changes[0]);

                m_stand_in.Device.SetInput(4, false);
                Thread.Sleep(150);
                Assert.Single(changes);
                Assert.Equal(H, debounce.Levels[4]);

                Assert.True(StandIn.WaitUntil(() => { lock (changes) return changes.Count == 2; }, 2000));
                Assert.StartsWith("4 LOW", changes[1]);
                Assert.True(long.Parse(changes[1].Split(' ')[2]) >= 300);
                Assert.Equal(L, debounce.Levels[4]);
            }
        }
    }
}
