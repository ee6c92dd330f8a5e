/*
 * Debounces board GPIO inputs. A pin that leaves its default level is reported at once and starts
 * a dead time. A return to default inside that dead time is held back as a pending snapshot. Board
 * input-change events and a periodic timer both feed Process, which updates Levels under m_lock
 * and raises LevelChanged after releasing it. The timer retries the pending snapshot until the
 * dead time has passed. Dispose stops the timer and unsubscribes from the board.
 */
using System;
using System.Timers;

namespace brabevex.SpiMaster {
    public class DebounceGpio : IDisposable {
        public class EventArgs : System.EventArgs {
            public int Pin { get; set; }
            public Gpio.Level Level { get; set; }
        }

        public DebounceGpio(Board board) {
            m_board = board;
            m_lock = new object();

            DefaultLevels = m_board.Gpio.Inputs;
            Levels = m_board.Gpio.Inputs;
            DeadTime = TimeSpan.FromMilliseconds(50);
            // Sized to the first input count; Process indexes this and Levels by each snapshot's
            // length, so a longer snapshot throws.
            m_dead_time = new DateTime[Levels.Length];

            m_board.Gpio.InputReporting = true;
            m_board.Gpio.InputChanged += Gpio_InputChanged;

            m_timer = new Timer();
            // With the default 50 ms dead time the timer ticks every 75 ms.
            m_timer.Interval = DeadTime.TotalMilliseconds * 1.5;
            m_timer.Elapsed += m_timer_Elapsed;
            m_timer.Start();
        }

        public void Dispose() {
            if (m_timer != null) {
                m_timer.Dispose();
                m_timer = null;
            }
            if (m_board != null) {
                m_board.Gpio.InputChanged -= Gpio_InputChanged;
                m_board = null;
            }
        }

        private void Gpio_InputChanged(object sender, brabevex.SpiMaster.EventArgs e) {
            var new_levels = (Gpio.Level[])e.Data;

            Process(new_levels);
        }

        private void m_timer_Elapsed(object sender, ElapsedEventArgs e) {
            // Stopping first keeps ticks from overlapping; finally restarts it even after the
            // early return, and the null checks prevent a restart after Dispose.
            if (m_timer != null) {
                m_timer.Stop();
            }

            try {
                Gpio.Level[] new_levels;
                lock (m_lock) {
                    if (m_pending_levels == null) {
                        return;
                    }

                    new_levels = m_pending_levels;
                    m_pending_levels = null;
                }

                Process(new_levels);
            }
            finally {
                if (m_timer != null) {
                    m_timer.Interval = DeadTime.TotalMilliseconds * 1.5;
                    m_timer.Start();
                }
            }
        }

        private void Process(Gpio.Level[] new_levels) {
            var now = DateTime.Now;
            var pending = false;
            var changed = new bool[new_levels.Length];
            lock (m_lock) {
                for (var i = 0; i < new_levels.Length; i++) {
                    if (new_levels[i] != Levels[i]) {
                        // Example with 50 ms: a pin leaves default at t=0 and is reported, with
                        // dead time until t=50. It returns at t=20 and is held pending. The tick
                        // at t=75 applies and reports it.
                        if (new_levels[i] == DefaultLevels[i] && now < m_dead_time[i]) {
                            pending = true;
                        }
                        else {
                            Levels[i] = new_levels[i];
                            if (new_levels[i] != DefaultLevels[i]) {
                                m_dead_time[i] = now.Add(DeadTime);
                            }
                            changed[i] = true;
                        }
                    }
                }

                // Pending keeps the whole snapshot, so a later input event replaces it or clears
                // it.
                if (pending) {
                    m_pending_levels = new_levels;
                }
                else {
                    m_pending_levels = null;
                }
            }

            for (var i = 0; i < changed.Length; i++) {
                if (changed[i]) {
                    // The value reported is the level applied under the lock, not Levels[i], which
                    // a later call may already have changed.
                    OnLevelChanged(i, new_levels[i]);
                }
            }
        }

        private void OnLevelChanged(int pin, Gpio.Level level) {
            var handler = LevelChanged;
            if (handler != null) {
                handler(this, new EventArgs { Pin = pin, Level = level });
            }
        }

        public Gpio.Level[] DefaultLevels { get; set; }
        public Gpio.Level[] Levels { get; private set; }
        public TimeSpan DeadTime { get; set; }

        public event EventHandler<EventArgs> LevelChanged;

        private Board m_board;
        private readonly DateTime[] m_dead_time;
        private Gpio.Level[] m_pending_levels;
        private Timer m_timer;
        private readonly object m_lock;
    }
}
