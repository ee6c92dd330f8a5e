/*
 * Exposes the SPI Master board's GPIO pins through the Board message channel. Synchronous members
 * send a command with SendReceiveMessage and decode the reply. The Async methods only send, and
 * their completion comes back later through OnEvent. The constructor must learn the pin count
 * through GetInfo before anything else, because every per-pin array and every validation is sized
 * by Count. A cached copy of the pin directions, refreshed by the Directions getter and setter,
 * decides which pins count as inputs or outputs when levels are encoded or decoded. Two counters
 * guarded by one lock pair async requests with their replies, so OnEvent knows which replies to
 * claim.
 */
using System;

namespace brabevex.SpiMaster
{
    public class Gpio
    {
        /// <summary>
        /// AllowedDirection is the fixed capability of each pin, read once by GetInfo. Direction is
        /// the current configuration, and its byte values 0 to 2 are sent as two bits per pin.
        /// </summary>
        public enum AllowedDirection : byte { INPUT, OUTPUT, INPUT_OUTPUT };
        public enum Direction : byte { INPUT, OUTPUT_PUSH_PULL, OUTPUT_OPEN_DRAIN };
        /// <summary>
        /// DONT_CARE marks pins left out of a mask when sending, and pins of the wrong direction
        /// when decoding a reply.
        /// </summary>
        public enum Level { DONT_CARE, HIGH, LOW };
        public event EventHandler<EventArgs> InputChanged;
        public event EventHandler<EventArgs> OutputCompleted;
        public event EventHandler<EventArgs> InputWaitCompleted;

        private readonly Board m_board;
        private readonly object m_event_lock;
        /// <summary>
        /// Filled once by GetInfo; its length is the pin count that Count returns.
        /// </summary>
        private AllowedDirection[] m_allowed_directions;
        /// <summary>
        /// Last known directions, used to classify pins without a board round trip; only the
        /// Directions getter and setter refresh it.
        /// </summary>
        private Direction[] m_directions;
        /// <summary>
        /// Number of SET_GPIO_OUTPUTS requests sent by SetOutputAsync whose replies OnEvent has not
        /// yet claimed; this counter and m_async_input_wait_cnt are changed only under
        /// m_event_lock.
        /// </summary>
        private int m_async_output_cnt;
        private int m_async_input_wait_cnt;

        internal Gpio(Board board)
        {
            m_board = board;
            m_async_output_cnt = 0;
            m_async_input_wait_cnt = 0;
            m_event_lock = new object();

            // GetInfo must run first, because the Directions getter sizes its array by Count,
            // which comes from m_allowed_directions.
            GetInfo();
            // Reads the directions from the board; the getter also stores them in m_directions.
            m_directions = Directions;
            // Switches input reporting off on the board at start, so no InputChanged events follow
            // until a caller enables it.
            InputReporting = false;
        }

        /// <summary>
        /// Dispatches an incoming board message to the matching event and returns whether this
        /// class claimed it. Replies to SET_GPIO_OUTPUTS and WAIT_GPIO_INPUTS are claimed only
        /// while an async request of that kind is outstanding. Otherwise false is returned, as it
        /// is for any other command.
        /// </summary>
        internal bool OnEvent(Board.ReplyMessage msg)
        {
            EventHandler<EventArgs> callback;
            EventArgs info;
            Level[] level;

            lock (m_event_lock)
            {
                switch (msg.m_cmd)
                {
                    case Command.SET_GPIO_OUTPUTS:
                        // A count of zero means no SetOutputAsync call is pending, so this reply
                        // is not taken as an async completion.
                        if (m_async_output_cnt == 0) return false;
                        callback = OutputCompleted;
                        m_async_output_cnt--;
                        break;

                    case Command.WAIT_GPIO_INPUTS:
                        if (m_async_input_wait_cnt == 0) return false;
                        callback = InputWaitCompleted;
                        m_async_input_wait_cnt--;
                        break;

                    case Command.EVENT_GPIO_INPUT_REPORT:
                        // Input reports are not replies to a request, so no counter applies.
                        callback = InputChanged;
                        break;

                    default:
                        return false;
                }
            }

            // With no subscriber the message is still claimed, and any counter has already been
            // decremented.
            if (callback == null) return true;

            info = new EventArgs();
            info.Error = msg.m_error;
            // Levels are decoded only for successful input reports; other events carry just the
            // error code and leave Data unset.
            if (msg.m_cmd == Command.EVENT_GPIO_INPUT_REPORT && msg.m_error == ErrorCode.OK)
            {
                level = new Level[Count];
                lock (m_event_lock)
                {
                    for (int i = 0; i < level.Length; i++)
                    {
                        if (m_directions[i] == Direction.INPUT)
                        {
                            // Bit i of the first data byte is pin i. For example, 0x05 with pins 0
                            // to 2 all inputs decodes as HIGH, LOW, HIGH.
                            if ((msg.m_data[0] & (1 << i)) != 0) level[i] = Level.HIGH;
                            else level[i] = Level.LOW;
                        }
                        else
                        {
                            // Pins not cached as inputs are reported as DONT_CARE, whatever their
                            // bit holds.
                            level[i] = Level.DONT_CARE;
                        }
                    }
                }
                info.Data = level;
            }
            // The handler runs after both locks are released, so a slow handler does not hold up
            // other threads that change the counters.
            callback(this, info);
            return true;
        }

        /// <summary>
        /// The reply is a pin count byte followed by one AllowedDirection byte per pin. For
        /// example, 03 00 01 02 describes three pins allowed INPUT, OUTPUT and INPUT_OUTPUT.
        /// </summary>
        private void GetInfo()
        {
            Board.ReplyMessage reply;

            reply = m_board.SendReceiveMessage(Command.GET_GPIO_INFO, new byte[0], 1, int.MaxValue);
            m_allowed_directions = new AllowedDirection[reply.m_data[0]];
            // A reply whose length disagrees with its own count byte is rejected before any
            // per-pin value is read.
            if ((reply.m_data.Length - 1) != m_allowed_directions.Length)
            {
                throw new Exception("Reply received from SPI Master is invalid.");
            }
            for (int i = 0; i < m_allowed_directions.Length; i++)
            {
                m_allowed_directions[i] = (AllowedDirection)reply.m_data[i + 1];
            }
        }

        /// <summary>
        /// Fixed after construction, since m_allowed_directions is assigned only in GetInfo.
        /// </summary>
        public int Count { get { return m_allowed_directions.Length; } }

        /// <summary>
        /// Returns a copy so callers cannot change the array used for validation.
        /// </summary>
        public AllowedDirection[] AllowedDirections { get { return (AllowedDirection[])m_allowed_directions.Clone(); } }

        public Direction[] Directions
        {
            get
            {
                Board.ReplyMessage reply = m_board.SendReceiveMessage(Command.GET_GPIO_DIRECTIONS, new byte[0], 2);
                Direction[] direction = new Direction[Count];
                for (int i = 0; i < direction.Length; i++)
                {
                    // The reply is a 16-bit value with two bits per pin, pin i at bits 2i and
                    // 2i+1. For example, 0x0009 decodes pin 0 as 01 (OUTPUT_PUSH_PULL) and pin 1
                    // as 10 (OUTPUT_OPEN_DRAIN).
                    direction[i] = (Direction)((reply.GetData_16(0) >> (i * 2)) & 0x0003);
                }
                // Caches a separate copy, so later changes to the returned array do not touch the
                // cache.
                m_directions = (Direction[])direction.Clone();
                return direction;
            }

            set
            {
                byte[] parameters;
                UInt16 data;

                if (value.Length != Count)
                {
                    throw new ArgumentException("The argument does not match the number of GPIOs.");
                }
                // INPUT_OUTPUT pins accept any direction. OUTPUT-only pins reject INPUT, and
                // INPUT-only pins reject both output modes. Every pin is checked before anything
                // is sent, so a rejected array changes nothing on the board.
                for (int i = 0; i < value.Length; i++)
                {
                    if (value[i] == Direction.INPUT)
                    {
                        if (m_allowed_directions[i] == AllowedDirection.OUTPUT)
                        {
                            throw new ArgumentException("The hardware does not support this direction.");
                        }
                    }
                    else
                    {
                        if (m_allowed_directions[i] == AllowedDirection.INPUT)
                        {
                            throw new ArgumentException("The hardware does not support this direction.");
                        }
                    }
                }
                data = 0;
                for (int i = 0; i < value.Length; i++)
                {
                    // Packs each direction into two bits, in the same layout the getter decodes.
                    data |= (UInt16)(((byte)value[i] & 0x03) << (i * 2));
                }
                parameters = new byte[2];
                // The packed value is sent low byte first.
                parameters[0] = (byte)(data & 0xff);
                parameters[1] = (byte)(data >> 8);
                m_board.SendReceiveMessage(Command.SET_GPIO_DIRECTIONS, parameters, 0);

                // The cache is updated only after the send returns, so if SendReceiveMessage
                // throws, the old directions stay cached.
                m_directions = (Direction[])value.Clone();
            }
        }

        public void SetDirection(int pin, Direction direction)
        {
            Direction[] direction_data;

            if (pin < 0 || pin >= Count)
            {
                throw new ArgumentException("The specified pin is not valid.");
            }

            // Starts from the cached directions rather than a fresh read, and the whole array is
            // sent. Every other pin is therefore rewritten with its cached direction.
            direction_data = (Direction[])m_directions.Clone();
            direction_data[pin] = direction;
            Directions = direction_data;
        }

        public Level[] Outputs
        {
            get
            {
                Board.ReplyMessage reply;
                Level[] level;

                reply = m_board.SendReceiveMessage(Command.GET_GPIO_OUTPUTS, new byte[0], 1);
                level = new Level[Count];
                for (int i = 0; i < level.Length; i++)
                {
                    // Only pins cached as outputs take a level from their reply bit; all others
                    // are DONT_CARE.
                    if ((m_directions[i] == Direction.OUTPUT_PUSH_PULL)
                        || (m_directions[i] == Direction.OUTPUT_OPEN_DRAIN))
                    {
                        if ((reply.m_data[0] & (1 << i)) != 0) level[i] = Level.HIGH;
                        else level[i] = Level.LOW;
                    }
                    else
                    {
                        level[i] = Level.DONT_CARE;
                    }
                }
                return level;
            }

            set
            {
                byte[] parameters;

                if (value.Length != Count)
                {
                    throw new ArgumentException("The argument does not match the number of GPIOs.");
                }
                // Byte 0 is a mask of the pins to drive and byte 1 holds their levels. For
                // example, pin 1 HIGH and pin 3 LOW give mask 0x0A and levels 0x02.
                parameters = new byte[2];
                parameters[0] = 0;
                parameters[1] = 0;
                for (int i = 0; i < value.Length; i++)
                {
                    // DONT_CARE pins stay out of the mask. A level on a pin cached as input throws
                    // before anything is sent.
                    if (value[i] != Level.DONT_CARE)
                    {
                        if (m_directions[i] == Direction.INPUT)
                        {
                            throw new ArgumentException("Cannot set the value of an input pin.");
                        }
                        parameters[0] |= (byte)(1 << i);
                        if (value[i] == Level.HIGH) parameters[1] |= (byte)(1 << i);
                    }
                }
                m_board.SendReceiveMessage(Command.SET_GPIO_OUTPUTS, parameters, 0);
            }
        }

        public void SetOutput(int pin, Level value)
        {
            Level[] level;

            if (pin < 0 || pin >= Count)
            {
                throw new ArgumentException("The specified pin is not valid.");
            }
            if (value == Level.DONT_CARE)
            {
                throw new ArgumentException("Cannot set the value to \"do not care\".");
            }

            // Only the chosen pin gets a level; the others are DONT_CARE, so they stay out of the
            // mask.
            level = new Level[Count];
            for (int i = 0; i < Count; i++)
            {
                if (i == pin)
                {
                    level[i] = value;
                }
                else
                {
                    level[i] = Level.DONT_CARE;
                }
            }
            Outputs = level;
        }

        /// <summary>
        /// Uses the same encoding as the Outputs setter but returns without waiting; completion is
        /// reported through OutputCompleted.
        /// </summary>
        public void SetOutputAsync(Level[] values)
        {
            byte[] parameters;

            if (values.Length != Count)
            {
                throw new ArgumentException("The argument does not match the number of GPIOs.");
            }
            parameters = new byte[2];
            parameters[0] = 0;
            parameters[1] = 0;
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] != Level.DONT_CARE)
                {
                    if (m_directions[i] == Direction.INPUT)
                    {
                        throw new ArgumentException("Cannot set the value of an input pin.");
                    }
                    parameters[0] |= (byte)(1 << i);
                    if (values[i] == Level.HIGH) parameters[1] |= (byte)(1 << i);
                }
            }
            // The counter is raised before sending, so a reply that arrives at once already finds
            // a nonzero count in OnEvent and is claimed.
            lock (m_event_lock)
            {
                m_async_output_cnt++;
            }
            m_board.SendMessage(Command.SET_GPIO_OUTPUTS, parameters);
        }

        /// <summary>
        /// Single-pin form, built the same way as SetOutput.
        /// </summary>
        public void SetOutputAsync(int pin, Level value)
        {
            Level[] level;

            if (pin < 0 || pin >= Count)
            {
                throw new ArgumentException("The specified pin is not valid.");
            }
            if (value == Level.DONT_CARE)
            {
                throw new ArgumentException("Cannot set the value to \"do not care\".");
            }

            level = new Level[Count];
            for (int i = 0; i < Count; i++)
            {
                if (i == pin)
                {
                    level[i] = value;
                }
                else
                {
                    level[i] = Level.DONT_CARE;
                }
            }
            SetOutputAsync(level);
        }

        public Level[] Inputs
        {
            get
            {
                Board.ReplyMessage reply;
                Level[] level;

                reply = m_board.SendReceiveMessage(Command.GET_GPIO_INPUTS, new byte[0], 1);
                level = new Level[Count];
                for (int i = 0; i < level.Length; i++)
                {
                    // Mirrors the Outputs getter, but reports only the pins cached as INPUT.
                    if (m_directions[i] == Direction.INPUT)
                    {
                        if ((reply.m_data[0] & (1 << i)) != 0) level[i] = Level.HIGH;
                        else level[i] = Level.LOW;
                    }
                    else
                    {
                        level[i] = Level.DONT_CARE;
                    }
                }
                return level;
            }
        }

        public bool InputReporting
        {
            get
            {
                // Any reply value other than 1 reads as false.
                if (m_board.SendReceiveMessage(Command.GET_GPIO_INPUT_REPORTING, new byte[0], 1).m_data[0] == 1)
                {
                    return true;
                }
                return false;
            }

            set
            {
                byte[] parameters;

                parameters = new byte[1];
                // Sent as a single byte, 1 or 0. While reporting is on, OnEvent routes
                // EVENT_GPIO_INPUT_REPORT messages to InputChanged.
                if (value) parameters[0] = 1;
                else parameters[0] = 0;
                m_board.SendReceiveMessage(Command.SET_GPIO_INPUT_REPORTING, parameters, 0);
            }
        }

        /// <summary>
        /// Blocks in SendReceiveMessage until the board replies to WAIT_GPIO_INPUTS. Only pins
        /// cached as outputs are rejected, so any other pin may appear in the mask.
        /// </summary>
        public void InputWait(UInt16 time, Level[] values, bool match_all)
        {
            byte[] parameters;
            byte mask;
            byte level;

            if (values.Length != Count)
            {
                throw new ArgumentException("The arguments do not match the number of GPIOs.");
            }
            mask = 0;
            level = 0;
            for (int i = 0; i < Count; i++)
            {
                if (values[i] != Level.DONT_CARE)
                {
                    if ((m_directions[i] == Direction.OUTPUT_PUSH_PULL) || (m_directions[i] == Direction.OUTPUT_OPEN_DRAIN))
                    {
                        throw new ArgumentException("Cannot wait for the value of an output pin.");
                    }
                    mask |= (byte)(1 << i);
                    if (values[i] == Level.HIGH) level |= (byte)(1 << i);
                }
            }
            // Five parameter bytes follow: time low byte then high byte, pin mask, wanted levels,
            // and match_all as 1 or 0. For example, a time of 1000 (0x03E8) is sent as E8 03.
            parameters = new byte[5];
            parameters[0] = (byte)(time & 0xff);
            parameters[1] = (byte)(time >> 8);
            parameters[2] = mask;
            parameters[3] = level;
            if (match_all) parameters[4] = 1;
            else parameters[4] = 0;
            m_board.SendReceiveMessage(Command.WAIT_GPIO_INPUTS, parameters, 0);
        }

        /// <summary>
        /// Single-pin overload; it always passes match_all as false.
        /// </summary>
        public void InputWait(UInt16 time, int pin, Level value)
        {
            Level[] level = new Level[Count];

            if (pin < 0 || pin >= Count)
            {
                throw new ArgumentException("The specified pin is not valid.");
            }
            if (value == Level.DONT_CARE)
            {
                throw new ArgumentException("Cannot set the value to \"do not care\".");
            }

            for (int i = 0; i < Count; i++)
            {
                if (i == pin)
                {
                    level[i] = value;
                }
                else
                {
                    level[i] = Level.DONT_CARE;
                }
            }
            InputWait(time, level, false);
        }

        /// <summary>
        /// Encodes exactly like InputWait but returns right after sending; completion arrives
        /// through InputWaitCompleted.
        /// </summary>
        public void InputWaitAsync(UInt16 time, Level[] values, bool match_all)
        {
            byte[] parameters;
            byte mask;
            byte level;

            if (values.Length != Count)
            {
                throw new ArgumentException("The arguments do not match the number of GPIOs.");
            }
            mask = 0;
            level = 0;
            for (int i = 0; i < Count; i++)
            {
                if (values[i] != Level.DONT_CARE)
                {
                    if ((m_directions[i] == Direction.OUTPUT_PUSH_PULL) || (m_directions[i] == Direction.OUTPUT_OPEN_DRAIN))
                    {
                        throw new ArgumentException("Cannot wait for the value of an output pin.");
                    }
                    mask |= (byte)(1 << i);
                    if (values[i] == Level.HIGH) level |= (byte)(1 << i);
                }
            }
            parameters = new byte[5];
            parameters[0] = (byte)(time & 0xff);
            parameters[1] = (byte)(time >> 8);
            parameters[2] = mask;
            parameters[3] = level;
            if (match_all) parameters[4] = 1;
            else parameters[4] = 0;
            // Raised before sending, for the same reason as in SetOutputAsync.
            lock (m_event_lock)
            {
                m_async_input_wait_cnt++;
            }
            m_board.SendMessage(Command.WAIT_GPIO_INPUTS, parameters);
        }

        /// <summary>
        /// Single-pin async overload; it passes match_all as false.
        /// </summary>
        public void InputWaitAsync(UInt16 time, int pin, Level value)
        {
            Level[] level = new Level[Count];

            if (pin < 0 || pin >= Count)
            {
                throw new ArgumentException("The specified pin is not valid.");
            }
            if (value == Level.DONT_CARE)
            {
                throw new ArgumentException("Cannot set the value to \"do not care\".");
            }

            for (int i = 0; i < Count; i++)
            {
                if (i == pin)
                {
                    level[i] = value;
                }
                else
                {
                    level[i] = Level.DONT_CARE;
                }
            }
            InputWaitAsync(time, level, false);
        }
    }
}
