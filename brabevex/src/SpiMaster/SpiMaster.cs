using System;
using System.Collections.Generic;

namespace brabevex.SpiMaster {
    /// <summary>
    /// Mapping of error codes.
    /// </summary>
    public enum ErrorCode : byte {
        OK = 0x00, // No error.
        UNKNOWN_CMD = 0x01, // Unknown/unsupported command received.
        INVALID_LENGTH = 0x02, // Command has an invalid length.
        INVALID_ARGUMENT = 0x03, // Command has an invalid argument.
        VOLTAGE_TOO_LOW = 0x04, // An external voltage is too low.
        ALREADY_SET = 0x05, // The setting is already set.
        NOT_SET = 0x06, // The setting is not set.
        TIMEOUT = 0x07, // Operation timed out.
    }
    /// <summary>
    /// Mapping of the types of SPI commands supported.
    /// </summary>
    internal enum Command : byte {
        PING = 0x00, // Check connection.
        GET_INFO = 0x01, // Read device Info.
        RESET = 0x02, // Reset the device.
        START_APPLICATION_FIRMWARE = 0x06, // Start the application firmware.
        START_BOOTLOADER_FIRMWARE = 0x07, // Start the bootloader firmware.
        CLEAR_APPLICATION_FIRMWARE = 0x08, // Clears the application firmware.
        WRITE_FLASH_PAGE = 0x09, // Write a 256 byte flash page during device programming.
        SET_BRABEVEX_SNR = 0x0A, // Sets the Brabevex serial number, has to be unique.
        GET_BRABEVEX_SNR = 0x0B, // Reads the Brabevex serial number.
        SET_DEVICE_NAME = 0x0C, // Sets device name.
        GET_DEVICE_NAME = 0x0D, // Reads device name.
        SET_NETWORK_CONFIGURATION = 0x0E, // Set network configuration.
        GET_NETWORK_CONFIGURATION = 0x0F, // Read network configuration.
        SET_LOGIN_NAME = 0x10, // Set login name.
        GET_LOGIN_NAME = 0x11, // Get login name.
        SET_LOGIN_PASSWORD = 0x12, // Set login password.
        GET_LOGIN_PASSWORD = 0x13, // Get login password.
        GET_GPIO_INFO = 0x14, // Get GPIO information.
        SET_GPIO_DIRECTIONS = 0x15, // Set GPIO directions (input/output).
        GET_GPIO_DIRECTIONS = 0x16, // Get GPIO directions.
        SET_GPIO_OUTPUTS = 0x17, // Set GPIOs.
        GET_GPIO_OUTPUTS = 0x18, // Get GPIOs.
        GET_GPIO_INPUTS = 0x19, // Get input values of GPIOs.
        SET_GPIO_INPUT_REPORTING = 0x1A, // Set input reporting for GPIOs.
        GET_GPIO_INPUT_REPORTING = 0x1B, // Get input reporting for GPIOs.
        WAIT_GPIO_INPUTS = 0x1C, // Wait for GPIO inputs (locking poll).
        GET_SPI_INFO = 0x1E, // Get SPI information.
        SET_SPI_MODE = 0x1F, // Set SPI mode (0...4).
        GET_SPI_MODE = 0x20, // Get SPI mode.
        SET_SPI_BITRATE = 0x21, // Set SPI bitrate.
        GET_SPI_BITRATE = 0x22, // Get SPI bitrate.
        GET_SPI_CS_CONFIG = 0x23, // Get configuration of the SPI chip select pins.
        SET_SPI_CS_CONFIG = 0x24, // Set configuration of the SPI chip select pins.
        TRANSFER_SPI_DATA_TX_RX = 0x25, // Transfer (synchronous, TX and RX resp.) SPI data.
        TRANSFER_SPI_DATA_TX = 0x26, // Transfer (asynchronous, TX only) SPI data.
        TRANSFER_SPI_DATA_RX = 0x27, // Transfer (asynchronous, RX only) SPI data.
        WAIT_FOR_SPI_DATA = 0x28, // Receive SPI data until specified data pattern is received (locking poll).
        SET_EXTERNAL_VOLTAGES_REPORTING = 0x32, // Set reporting of external voltage events.
        GET_EXTERNAL_VOLTAGES_REPORTING = 0x33, // Get reporting of external voltage events.
        GET_EXTERNAL_VOLTAGES = 0x34, // Get external voltages.
        PAUSE = 0x35, // Pause parsing of new commands for a specified amount of time (seconds).
        EVENT_GPIO_INPUT_REPORT = 0x3C, // Event.
        EVENT_DEBUG_PRINT = 0x3D, // Event.
        EVENT_EXTERNAL_VOLTAGES = 0x3E // Event.
    }
    public class SpiMaster {
        /// <summary>
        /// Mapping of the bit orders supported during data transfers of the SPI master.
        /// </summary>
        public enum BitOrder {
            MSB_FIRST = 0, // MSB is transmitted/received first
            LSB_FIRST = 1 // LSB is transmitted/received first.
        }
        /// <summary>
        /// SPI modes for the callers that drive a device protocol themselves.
        /// </summary>
        public static class OperationMode {
            public const byte UserControlled = 0; // SPI mode 0, as SPI flash chips use.
        }
        // Info parameters.
        private uint[] m_spi_allowed_bitrates;
        private readonly Board m_board;
        // --- Async operation related variables/events ----------------------
        private readonly object m_event_lock; // Used to synchronize events.
        private readonly Queue<TransferDataAsyncInfo> m_async_spi_transfer_data; // Used to identify the corresponding read for an async transfer_data operation.
        private int m_async_wait_for_data_cnt; // Incremented when an wait_for_data operation is started. Decremented when a wait_for_data operation event is received.
        public event EventHandler<EventArgs> TransferDataCompleted; // Event when data has been transferred.
        public event EventHandler<EventArgs> WaitForDataCompleted; // Event when expected data has been received.

        /// <summary>
        /// Holds the per-transfer state that OnEvent needs to join the chunk replies of one async
        /// transfer into a single event.
        /// </summary>
        private class TransferDataAsyncInfo {
            public BitOrder m_bit_order;
            public int m_chunks;
            public List<byte[]> m_rx_data;
            public ErrorCode m_error;
        }
        /// <summary>
        /// Creates a new SpiMaster instance.
        /// </summary>
        /// <param name="board">Reference to Board containing the SpiMaster.</param>
        internal SpiMaster( Board board ) {
            this.m_board = board;
            this.m_event_lock = new object();
            this.m_async_spi_transfer_data = new Queue<TransferDataAsyncInfo>();
            this.m_async_wait_for_data_cnt = 0;

            // The constructor queries the device, so the bitrate list exists before the Bitrate
            // setter validates against it.
            this.GetInfo();
        }
        /// <summary>
        /// Used to trigger the event handlers of this class.
        /// This function has to be called in the context of the
        /// event() of the device to work properly (and dispatch
        /// the event to multiple classes).
        /// </summary>
        /// <param name="msg">The message containing the event.</param>
        /// <returns>True, if the dispatched event was handled by this class.</returns>
        internal bool OnEvent( Board.ReplyMessage msg ) {
            EventHandler<EventArgs> handler = null;
            EventArgs event_args = null;

            // The queue and the wait counter are read and changed only under this lock, because
            // async calls on other threads enqueue while replies are dispatched here.
            lock ( this.m_event_lock ) {
                switch ( msg.m_cmd ) {
                    // TransferDataCompleted event triggered:
                    case Command.TRANSFER_SPI_DATA_TX:
                    case Command.TRANSFER_SPI_DATA_RX:
                    case Command.TRANSFER_SPI_DATA_TX_RX:
                        // Protect against invalid usage.
                        if ( this.m_async_spi_transfer_data.Count == 0 )
                            return false;
                        // Swap bit order if required.
                        if ( this.m_async_spi_transfer_data.Peek().m_bit_order == BitOrder.LSB_FIRST )
                            this.m_async_spi_transfer_data.Peek().m_rx_data.Add( brabevex.Stm32.ReverseBitOrder.Reverse( msg.m_data ) );
                        else
                            this.m_async_spi_transfer_data.Peek().m_rx_data.Add( msg.m_data );
                        // Check for error.
                        if ( msg.m_error != ErrorCode.OK )
                            this.m_async_spi_transfer_data.Peek().m_error = msg.m_error;
                        // The event fires only once the number of stored replies equals the chunk
                        // count, so a multi-chunk transfer reports a single completion. Replies
                        // are always credited to the oldest queued transfer, which assumes the
                        // device answers transfers in the order they were sent.
                        if ( this.m_async_spi_transfer_data.Peek().m_rx_data.Count == this.m_async_spi_transfer_data.Peek().m_chunks ) {
                            handler = this.TransferDataCompleted;
                            event_args = new EventArgs();
                            // Will get overwritten by error if one occured.
                            if ( this.m_async_spi_transfer_data.Peek().m_error == ErrorCode.OK )
                                event_args.Data = MergeByteArrays( this.m_async_spi_transfer_data.Peek().m_rx_data.ToArray() );
                            // The entry leaves the queue only after its last chunk arrives. If any
                            // chunk reported an error, Data stays unset and Error carries the last
                            // non-OK code seen.
                            event_args.Error = this.m_async_spi_transfer_data.Dequeue().m_error;
                        }
                        break;
                    // WaitForDataCompleted event triggered:
                    case Command.WAIT_FOR_SPI_DATA:
                        // A wait reply that no WaitForDataAsync call announced is not consumed
                        // here.
                        if ( this.m_async_wait_for_data_cnt == 0 )
                            return false;
                        this.m_async_wait_for_data_cnt--;
                        handler = this.WaitForDataCompleted;
                        event_args = new EventArgs();
                        event_args.Error = msg.m_error;
                        break;
                    // Unknown Event:
                    default:
                        // Commands this class does not own return false so the dispatcher can try
                        // other handlers.
                        return false;
                }
            }
            // The handler is invoked after the lock is released, so a subscriber cannot stall
            // threads that are trying to start a new async operation.
            if ( handler != null )
                handler( this, event_args );
            return true;
        }
        /// <summary>
        /// Splits a (long) byte array into multiple smaller chunks.
        /// </summary>
        /// <param name="data">The byte array which should be split into smaller parts.</param>
        /// <param name="chunk_size">The maximum size of these chunks.</param>
        /// <returns>Multiple smaller byte arrays, which have a maximum size of the specified chunk size.</returns>
        private byte[][] SplitByteArray( byte[] data, int chunk_size ) {
            byte[][] chunks;
            // Build chunks.
            if ( data.Length % chunk_size == 0 )
                chunks = new byte[data.Length / chunk_size][];
            else
                chunks = new byte[( data.Length / chunk_size ) + 1][];
            for ( int i = 0; i < chunks.Length; ++i ) {
                // Create array of accurately size.
                if ( data.Length - ( i * chunk_size ) >= chunk_size )
                    chunks[i] = new byte[chunk_size];
                else
                    chunks[i] = new byte[data.Length - ( i * chunk_size )];
                // Populte chunks.
                for ( int j = 0; j < chunks[i].Length; ++j )
                    chunks[i][j] = data[i * chunk_size + j];
            }
            return chunks;
        }

        /// <summary>
        /// Concatenates the arrays in their given order; an empty outer array gives an empty
        /// result.
        /// </summary>
        private byte[] MergeByteArrays( byte[][] data ) {
            byte[] merged;
            int cnt = 0;
            // Determine size of the merged byte array.
            for ( int i = 0; i < data.Length; ++i )
                cnt += data[i].Length;
            merged = new byte[cnt];
            // Merge byte arrays.
            cnt = 0;
            for ( int i = 0; i < data.Length; ++i )
                for ( int j = 0; j < data[i].Length; ++j )
                    merged[cnt++] = data[i][j];
            return merged;
        }

        /// <summary>
        /// Bit i of the result mirrors data[i]; for example, {true, false, true} gives 0x05. More
        /// than 8 entries throw, since one byte holds only 8 flags.
        /// </summary>
        private byte BoolArrayToByte( bool[] data ) {
            byte bool_byte = 0;
            if ( data.Length > 8 )
                throw new ArgumentException();
            for ( int i = 0; i < data.Length; ++i )
                if ( data[i] )
                    bool_byte |= (byte)( 1 << i );
            return bool_byte;
        }
        /// <summary>
        /// Reads static information from the device.
        /// </summary>
        private void GetInfo() {
            // The reply is a count byte followed by that many 32-bit bitrates.
            Board.ReplyMessage reply = this.m_board.SendReceiveMessage( Command.GET_SPI_INFO, new byte[0], 1, int.MaxValue );
            // The length must be exactly 1 + 4 × count; for example, a count of 3 requires 13
            // bytes.
            if ( reply.m_data[0] * 4 + 1 != reply.m_data.Length )
                throw new Exception( string.Format( "Reply received from {0} is invalid.", Board.DEVICE_NAME ) );

            // Bitrates keep the order in which the device reported them.
            this.m_spi_allowed_bitrates = new uint[reply.m_data[0]];
            for ( int i = 0; i < this.m_spi_allowed_bitrates.Length; ++i )
                this.m_spi_allowed_bitrates[i] = reply.GetData_32( i * 4 + 1 );
        }
        /// <summary>
        /// Gets the allowed bitrates, each of them represented by its value in bit/s.
        /// </summary>
        public uint[] AllowedBitrates {
            // This returns the stored array itself, so changing its elements changes what
            // IsValidSpiBitrate accepts.
            get { return this.m_spi_allowed_bitrates; }
        }
        /// <summary>
        /// Checks whether a given bitrate might be used by the SPI master.
        /// </summary>
        /// <param name="bitrate">The bitrate which should be checked.</param>
        /// <returns>True, if the given bitrate might be used by the SPI master.</returns>
        private bool IsValidSpiBitrate( uint bitrate ) {
            // Only an exact match with a reported bitrate counts; nearby values are rejected.
            foreach ( uint valid_bitrate in this.m_spi_allowed_bitrates )
                if ( bitrate == valid_bitrate )
                    return true;
            return false;
        }
        /// <summary>
        /// Gets or sets the SPI mode used by the device.
        /// </summary>
        public byte Mode {
            get { return this.m_board.SendReceiveMessage( Command.GET_SPI_MODE, new byte[0], 1 ).m_data[0]; }
            set {
                // Only modes 0 through 3 pass this check.
                if ( value > 3 ) // Mode check.
                    throw new ArgumentException( "The specified SPI mode is not valid. Only values of the range 0..3 can be used." );
                this.m_board.SendReceiveMessage( Command.SET_SPI_MODE, new byte[] { value }, 0 );
            }
        }
        /// <summary>
        /// Gets or sets the SPI bit rate used by the device.
        /// </summary>
        public uint Bitrate {
            get { return this.m_board.SendReceiveMessage( Command.GET_SPI_BITRATE, new byte[0], 4 ).GetData_32( 0 ); }
            set {
                if ( !this.IsValidSpiBitrate( value ) ) // Bitrate check.
                    throw new ArgumentException( "The specified SPI bitrate is not valid." );
                // The value is sent little-endian; for example, 1000000 (0x000F4240) goes out as
                // 40 42 0F 00.
                this.m_board.SendReceiveMessage( Command.SET_SPI_BITRATE, new byte[] { (byte)value, (byte)( value >> 8 ), (byte)( value >> 16 ), (byte)( value >> 24 ) }, 0 );
            }
        }
        /// <summary>
        /// Gets or sets the configuration of the gpio pins used as chip select.
        /// </summary>
        public bool[] ChipSelectPins {
            get {
                Board.ReplyMessage reply = this.m_board.SendReceiveMessage( Command.GET_SPI_CS_CONFIG, new byte[0], 2 );
                // Only reply byte 0 holds the chip-select flags, one bit per GPIO index.
                bool[] chip_select_pins = new bool[this.m_board.Gpio.Count];
                for ( int i = 0; i < this.m_board.Gpio.Count; ++i )
                    if ( ( reply.m_data[0] & ( 1 << i ) ) != 0 )
                        chip_select_pins[i] = true;
                return chip_select_pins;
            }
            set {
                // The length must equal the GPIO count, so the caller always supplies the full pin
                // set.
                if ( value.Length != this.m_board.Gpio.Count )
                    throw new ArgumentException( "The argument does not match the number of GPIOs." );
                // Check for correct use of chip select only pins.
                for ( int i = 0; i < value.Length; ++i )
                    if ( value[i] && this.m_board.Gpio.AllowedDirections[i] == Gpio.AllowedDirection.INPUT )
                        throw new ArgumentException( "This GPIO cannot be used as chip select." );
                // The current configuration is read first so that existing idle levels in byte 1
                // can be kept.
                Board.ReplyMessage reply = this.m_board.SendReceiveMessage( Command.GET_SPI_CS_CONFIG, new byte[0], 2 );
                byte[] data = new byte[2];
                data[0] = 0;
                for ( int i = 0; i < value.Length; ++i )
                    if ( value[i] )
                        data[0] |= (byte)( 1 << i );
                // Idle levels are masked with the new chip-select set. A pin removed from chip
                // select loses its idle-level bit, which keeps the setter below consistent, since
                // it rejects idle levels on non-chip-select pins.
                data[1] = (byte)( reply.m_data[1] & data[0] );
                this.m_board.SendReceiveMessage( Command.SET_SPI_CS_CONFIG, data, 0 );
                // Request new direction settings.
                Gpio.Direction[] directions = this.m_board.Gpio.Directions;
            }
        }
        /// <summary>
        /// Configures a specified pin to take part/not take part in SPI transfers.
        /// </summary>
        /// <param name="pin">The pin which should be used as chip select.</param>
        /// <param name="chip_select">True, if the pin should be used as chip select.</param>
        public void SetChipSelectPin( int pin, bool chip_select ) {
            if ( pin >= this.m_board.Gpio.Count )
                throw new ArgumentException( "The specified pin is not valid." );
            // This is a read-modify-write over separate device calls, so a change made in between
            // by another caller can be overwritten.
            bool[] pins = this.ChipSelectPins;
            pins[pin] = chip_select;
            this.ChipSelectPins = pins;
        }
        /// <summary>
        /// Gets or sets the chip select idle levels for all GPIOs configured as chip select.
        /// </summary>
        public bool[] ChipSelectIdleLevels {
            get {
                Board.ReplyMessage reply = this.m_board.SendReceiveMessage( Command.GET_SPI_CS_CONFIG, new byte[0], 2 );
                bool[] chip_select_idle_levels = new bool[this.m_board.Gpio.Count];
                for ( int i = 0; i < this.m_board.Gpio.Count; ++i )
                    if ( ( reply.m_data[1] & ( 1 << i ) ) != 0 )
                        chip_select_idle_levels[i] = true;
                return chip_select_idle_levels;
            }
            set {
                // The length must equal the GPIO count, as in ChipSelectPins.
                if ( value.Length != this.m_board.Gpio.Count )
                    throw new ArgumentException( "The argument does not match the number of GPIOs." );
                // Avoid overwriting the pin configuration.
                Board.ReplyMessage reply = this.m_board.SendReceiveMessage( Command.GET_SPI_CS_CONFIG, new byte[0], 2 );
                // Build payload.
                byte[] data = new byte[2];
                // Byte 0 is copied back unchanged so that only the idle levels change.
                data[0] = reply.m_data[0];
                data[1] = 0;
                for ( int i = 0; i < value.Length; ++i )
                    if ( value[i] ) {
                        // A high idle level is accepted only on pins already configured as chip
                        // select; a false entry is accepted for any pin.
                        if ( ( reply.m_data[0] & ( 1 << i ) ) == 0 )
                            throw new ArgumentException( "This GPIO is not configured as chip select." );
                        data[1] |= (byte)( 1 << i );
                    }
                this.m_board.SendReceiveMessage( Command.SET_SPI_CS_CONFIG, data, 0 );
            }
        }
        /// <summary>
        /// Defines the idle of a specified pin when used as chip select.
        /// </summary>
        /// <param name="pin">The pin which should be used as chip select.</param>
        /// <param name="level">The idle level for the specified pin.</param>
        public void SetChipSelectIdleLevel( int pin, bool level ) {
            if ( pin >= this.m_board.Gpio.Count )
                throw new ArgumentException( "The specified pin is not valid." );
            // The same read-modify-write applies here: an earlier SetChipSelectPin call must
            // include the pin, or a true level throws.
            bool[] idle_levels = this.ChipSelectIdleLevels;
            idle_levels[pin] = level;
            this.ChipSelectIdleLevels = idle_levels;
        }
        /// <summary>
        /// Performs a SPI data transfer with the device acting as master.
        /// </summary>
        /// <param name="data">The TX data which will be send by the device while receiving RX data.</param>
        /// <param name="bit_order">The bit order to be used during the transfer.</param>
        /// <param name="chip_select">Activates the chip select for each GPIO to be used as chip select when set.</param>
        /// <returns>The received data.</returns>
        public byte[] TransferDataTxRx( byte[] data, BitOrder bit_order, bool[] chip_select ) {
            // Empty data would split into zero chunks, and nothing would be sent or returned.
            if ( data.Length == 0 )
                throw new ArgumentException( "Cannot send zero bytes." );
            if ( chip_select.Length != this.m_board.Gpio.Count )
                throw new ArgumentException( "The length of the \"chip_select\" parameter has to match the number of available GPIO pins." );
            // Swap bit order if required.
            byte[] tx_buffer_primary;
            if ( bit_order == BitOrder.MSB_FIRST )
                tx_buffer_primary = data;
            else
                tx_buffer_primary = brabevex.Stm32.ReverseBitOrder.Reverse( data );
            // Split byte array. The device can process only up to 256 bytes of data at once.
            byte[][] tx_buffer_chunks = this.SplitByteArray( tx_buffer_primary, 256 );
            byte[] tx_buffer, rx_buffer;
            byte[][] rx_buffer_chunks = new byte[tx_buffer_chunks.Length][];
            for ( int i = 0; i < tx_buffer_chunks.Length; ++i ) {
                // Build chunked TX payload.
                tx_buffer = new byte[tx_buffer_chunks[i].Length + 2];
                // Every chunk carries the same chip-select byte. Byte 1 marks the final chunk with
                // 0x01, presumably so the device can tell where the transfer ends.
                tx_buffer[0] = BoolArrayToByte( chip_select );
                // Indicate last message if this is the last chunk to be send.
                if ( i == tx_buffer_chunks.Length - 1 )
                    tx_buffer[1] = 0x01;
                else
                    tx_buffer[1] = 0x00;
                // The payload starts at offset 2, after the chip-select byte and the last-chunk
                // flag.
                tx_buffer_chunks[i].CopyTo( tx_buffer, 2 );
                // The expected reply length equals the chunk's payload, because TX and RX run in
                // parallel byte for byte.
                rx_buffer = this.m_board.SendReceiveMessage( Command.TRANSFER_SPI_DATA_TX_RX, tx_buffer, tx_buffer.Length - 2 ).m_data;
                rx_buffer_chunks[i] = rx_buffer;
            }
            // Merge chunked data.
            if ( bit_order == BitOrder.MSB_FIRST )
                tx_buffer_primary = this.MergeByteArrays( rx_buffer_chunks );
            else
                tx_buffer_primary = brabevex.Stm32.ReverseBitOrder.Reverse( this.MergeByteArrays( rx_buffer_chunks ) );
            return tx_buffer_primary;
        }
        /// <summary>
        /// Performs a send-only (write) SPI transfer with the device acting as master.
        /// </summary>
        /// <param name="data">The data which will be send by the device.</param>
        /// <param name="bit_order">The bit order to be used during the transfer.</param>
        /// <param name="chip_select">Activates the chip select for each GPIO to be used as chip select when set.</param>
        public void TransferDataTx( byte[] data, BitOrder bit_order, bool[] chip_select ) {
            if ( data.Length == 0 )
                throw new ArgumentException( "Cannot send zero bytes." );
            if ( chip_select.Length != this.m_board.Gpio.Count )
                throw new ArgumentException( "The length of the \"chip_select\" parameter has to match the number of available GPIO pins." );
            // Swap bit order if required.
            byte[] tx_buffer_primary;
            if ( bit_order == BitOrder.MSB_FIRST )
                tx_buffer_primary = data;
            else
                tx_buffer_primary = brabevex.Stm32.ReverseBitOrder.Reverse( data );
            // Split byte array. The device can process only up to 256 bytes of data at once.
            byte[][] tx_buffer_chunks = this.SplitByteArray( tx_buffer_primary, 256 );
            // Process data chunks.
            byte[] tx_buffer;
            for ( int i = 0; i < tx_buffer_chunks.Length; ++i ) {
                // Build chunked TX payload.
                tx_buffer = new byte[tx_buffer_chunks[i].Length + 2];
                tx_buffer[0] = BoolArrayToByte( chip_select );
                // Indicate last message if this is the last chunk to be send.
                if ( i == tx_buffer_chunks.Length - 1 )
                    tx_buffer[1] = 0x01;
                else
                    tx_buffer[1] = 0x00;
                tx_buffer_chunks[i].CopyTo( tx_buffer, 2 );
                // No reply payload is expected for TX-only chunks.
                this.m_board.SendReceiveMessage( Command.TRANSFER_SPI_DATA_TX, tx_buffer, 0 ); // The length of the read back chunk would be the same as tx_buffer_chunks.
            }
        }
        /// <summary>
        /// Performs a receive-only (read) SPI transfer with the device acting as master.
        /// </summary>
        /// <param name="count">The number of bytes to read.</param>
        /// <param name="bit_order">The bit order to be used during the transfer.</param>
        /// <param name="chip_select">Activates the chip select for each GPIO to be used as chip select when set.</param>
        /// <returns>The received data.</returns>
        public byte[] TransferDataRx( int count, BitOrder bit_order, bool[] chip_select ) {
            if ( count <= 0 )
                throw new ArgumentException( "Cannot receive less than one byte." );
            if ( chip_select.Length != this.m_board.Gpio.Count )
                throw new ArgumentException( "The length of the \"chip_select\" parameter has to match the number of available GPIO pins." );
            byte[] tx_buffer, rx_buffer_primary;
            // The device will transfer up to 256 bytes at once. The chunks are limited to 255 though, since the read back data will have one byte of status data.
            int chunks = count / 255;
            if ( count % 255 != 0 )
                ++chunks;
            byte[][] rx_buffer_chunks = new byte[chunks][];
            for ( int i = 0; i < chunks; ++i ) {
                // Build chunked TX payload.
                tx_buffer = new byte[3];
                tx_buffer[0] = BoolArrayToByte( chip_select );
                // Indicate last message if this is the last chunk to be send.
                if ( i == chunks - 1 )
                    tx_buffer[1] = 0x01;
                else
                    tx_buffer[1] = 0x00;
                // Indicates the number of bytes to send.
                tx_buffer[2] = (byte)Math.Min( count - ( i * 255 ), 255 );
                // The expected reply length equals the number of bytes requested for this chunk.
                rx_buffer_chunks[i] = this.m_board.SendReceiveMessage( Command.TRANSFER_SPI_DATA_RX, tx_buffer, tx_buffer[2] ).m_data;
            }
            // Merge chunked data.
            if ( bit_order == BitOrder.MSB_FIRST )
                rx_buffer_primary = this.MergeByteArrays( rx_buffer_chunks );
            else
                rx_buffer_primary = brabevex.Stm32.ReverseBitOrder.Reverse( this.MergeByteArrays( rx_buffer_chunks ) );
            return rx_buffer_primary;
        }
        /// <summary>
        /// Performs a SPI data transfer with the device acting as master.
        /// </summary>
        /// <param name="data">The TX data which will be send by the device while receiving RX data.</param>
        /// <param name="bit_order">The bit order to be used during the transfer.</param>
        /// <param name="chip_select">Activates the chip select for each GPIO to be used as chip select when set.</param>
        public void TransferDataTxRxAsync( byte[] data, BitOrder bit_order, bool[] chip_select ) {
            // Empty data would enqueue an entry with zero chunks that no reply could ever
            // complete, which is why zero bytes are rejected up front.
            if ( data.Length == 0 )
                throw new ArgumentException( "Cannot send zero bytes." );
            if ( chip_select.Length != this.m_board.Gpio.Count )
                throw new ArgumentException( "The length of the \"chip_select\" parameter has to match the number of available GPIO pins." );
            // Swap bit order if required.
            byte[] tx_buffer_primary;
            if ( bit_order == BitOrder.MSB_FIRST )
                tx_buffer_primary = data;
            else
                tx_buffer_primary = brabevex.Stm32.ReverseBitOrder.Reverse( data );
            // Split byte array. The device can process only up to 256 bytes of data at once.
            byte[][] tx_buffer_chunks = this.SplitByteArray( tx_buffer_primary, 256 );
            byte[] tx_buffer;
            // Data tx/rx with the device is split up into multiple commands. Each command has multiple possible answers. We need to report a single event at the right time.
            TransferDataAsyncInfo rx_info = new TransferDataAsyncInfo();
            rx_info.m_bit_order = bit_order;
            // OnEvent counts replies against this value, so it must equal the number of commands
            // sent below.
            rx_info.m_chunks = tx_buffer_chunks.Length;
            rx_info.m_rx_data = new List<byte[]>();
            rx_info.m_error = ErrorCode.OK;
            // The entry is enqueued before the first chunk is sent, so a reply arriving at once
            // still finds its entry.
            lock ( this.m_event_lock ) {
                this.m_async_spi_transfer_data.Enqueue( rx_info );
            }
            for ( int i = 0; i < tx_buffer_chunks.Length; ++i ) {
                // Build chunked TX payload.
                tx_buffer = new byte[tx_buffer_chunks[i].Length + 2];
                tx_buffer[0] = BoolArrayToByte( chip_select );
                // Indicate last message if this is the last chunk to be send.
                if ( i == tx_buffer_chunks.Length - 1 )
                    tx_buffer[1] = 0x01;
                else
                    tx_buffer[1] = 0x00;
                tx_buffer_chunks[i].CopyTo( tx_buffer, 2 );
                // No reply is awaited here; the replies are collected by OnEvent.
                this.m_board.SendMessage( Command.TRANSFER_SPI_DATA_TX_RX, tx_buffer );
            }
        }
        /// <summary>
        /// Performs a send-only (write) SPI transfer with the device acting as master.
        /// </summary>
        /// <param name="data">The data which will be send by the device.</param>
        /// <param name="bit_order">The bit order to be used during the transfer.</param>
        /// <param name="chip_select">Activates the chip select for each GPIO to be used as chip select when set.</param>
        public void TransferDataTxAsync( byte[] data, BitOrder bit_order, bool[] chip_select ) {
            if ( data.Length == 0 )
                throw new ArgumentException( "Cannot send zero bytes." );
            if ( chip_select.Length != this.m_board.Gpio.Count )
                throw new ArgumentException( "The length of the \"chip_select\" parameter has to match the number of available GPIO pins." );
            // Swap bit order if required.
            byte[] tx_buffer_primary;
            if ( bit_order == BitOrder.MSB_FIRST )
                tx_buffer_primary = data;
            else
                tx_buffer_primary = brabevex.Stm32.ReverseBitOrder.Reverse( data );
            // Split byte array. The device can process only up to 256 bytes of data at once.
            byte[][] tx_buffer_chunks = this.SplitByteArray( tx_buffer_primary, 256 );
            byte[] tx_buffer;
            // Data tx with the device is split up into multiple commands. Each command has multiple possible answers. We need to report a single event at the right time.
            TransferDataAsyncInfo rx_info = new TransferDataAsyncInfo();
            rx_info.m_bit_order = bit_order;
            // TX-only transfers are tracked the same way: one reply is expected per chunk, and the
            // completion event follows the last one.
            rx_info.m_chunks = tx_buffer_chunks.Length;
            rx_info.m_rx_data = new List<byte[]>();
            rx_info.m_error = ErrorCode.OK;
            lock ( this.m_event_lock ) {
                this.m_async_spi_transfer_data.Enqueue( rx_info );
            }
            // Process data chunks.
            for ( int i = 0; i < tx_buffer_chunks.Length; ++i ) {
                // Build chunked TX payload.
                tx_buffer = new byte[tx_buffer_chunks[i].Length + 2];
                tx_buffer[0] = BoolArrayToByte( chip_select );
                // Indicate last message if this is the last chunk to be send.
                if ( i == tx_buffer_chunks.Length - 1 )
                    tx_buffer[1] = 0x01;
                else
                    tx_buffer[1] = 0x00;
                tx_buffer_chunks[i].CopyTo( tx_buffer, 2 );
                this.m_board.SendMessage( Command.TRANSFER_SPI_DATA_TX, tx_buffer );
            }
        }
        /// <summary>
        /// Performs a receive-only (read) SPI transfer with the device acting as master.
        /// </summary>
        /// <param name="count">The number of bytes to read.</param>
        /// <param name="bit_order">The bit order to be used during the transfer.</param>
        /// <param name="chip_select">Activates the chip select for each GPIO to be used as chip select when set.</param>
        public void TransferDataRxAsync( int count, BitOrder bit_order, bool[] chip_select ) {
            // A count of zero or less would give zero chunks, and the queued entry would never
            // complete.
            if ( count <= 0 )
                throw new ArgumentException( "Cannot receive less than one byte." );
            if ( chip_select.Length != this.m_board.Gpio.Count )
                throw new ArgumentException( "The length of the \"chip_select\" parameter has to match the number of available GPIO pins." );
            byte[] tx_buffer;
            // The device will transfer up to 256 bytes at once. The chunks are limited to 255 though, since the read back data will have one byte of status data.
            int chunks = count / 255;
            if ( count % 255 != 0 )
                ++chunks;
            // Data rx with the device is split up into multiple commands. Each command has multiple possible answers. We need to report a single event at the right time.
            TransferDataAsyncInfo rx_info = new TransferDataAsyncInfo();
            rx_info.m_bit_order = bit_order;
            // The chunk count follows the same 255-byte rounding as TransferDataRx and must match
            // the commands sent below.
            rx_info.m_chunks = chunks;
            rx_info.m_rx_data = new List<byte[]>();
            rx_info.m_error = ErrorCode.OK;
            // The entry is enqueued before sending, for the same reason as in
            // TransferDataTxRxAsync.
            lock ( this.m_event_lock ) {
                this.m_async_spi_transfer_data.Enqueue( rx_info );
            }
            // Process data chunks.
            for ( int i = 0; i < chunks; ++i ) {
                // Build chunked TX payload.
                tx_buffer = new byte[3];
                tx_buffer[0] = BoolArrayToByte( chip_select );
                // Indicate last message if this is the last chunk to be send.
                if ( i == chunks - 1 )
                    tx_buffer[1] = 0x01;
                else
                    tx_buffer[1] = 0x00;
                // Indicates the number of bytes to send/receive.
                tx_buffer[2] = (byte)Math.Min( count - ( i * 255 ), 255 );
                this.m_board.SendMessage( Command.TRANSFER_SPI_DATA_RX, tx_buffer );
            }
        }
        /// <summary>
        /// Performs an SPI transfer with the device acting as master and waits until the specified data pattern was received.
        /// </summary>
        /// <param name="tx_data">The TX data which will be send by the device while receiving RX data.</param>
        /// <param name="rx_data">The expected data to receive abort the operation and return.</param>
        /// <param name="rx_mask">Masks bits of the expected read back data.</param>
        /// <param name="bit_order">The bit order to be used during the transfer.</param>
        /// <param name="chip_select">Activates the chip select for each GPIO to be used as chip select when set.</param>
        /// <param name="timeout">Max time in ms to wait for expected data (resolution: 10ms).</param>
        public void WaitForData( byte[] tx_data, byte[] rx_data, byte[] rx_mask, BitOrder bit_order, bool[] chip_select, ushort timeout ) {
            // All three arrays must have the same length, because one length byte describes them
            // all.
            if ( rx_data.Length != tx_data.Length )
                throw new ArgumentException( "The expected data is not valid." );
            if ( rx_mask.Length != tx_data.Length )
                throw new ArgumentException( "The mask for the expected data is not valid." );
            if ( tx_data.Length > 8 )
                throw new ArgumentException( "The data pattern cannot be longer than 8 bytes." );
            if ( chip_select.Length != this.m_board.Gpio.Count )
                throw new ArgumentException( "The length of the \"chip_select\" parameter has to match the number of available GPIO pins." );
            // The fixed 28-byte layout is: byte 0 holds the chip-select flags, byte 1 the pattern
            // length, bytes 2 to 9 the TX data, bytes 10 to 17 the expected data, bytes 18 to 25
            // the mask, and bytes 26 and 27 the timeout. Each pattern field has room for 8 bytes;
            // unused bytes stay zero.
            byte[] tx_buffer = new byte[28];
            tx_buffer[0] = BoolArrayToByte( chip_select );
            tx_buffer[1] = (byte)tx_data.Length;
            if ( bit_order == BitOrder.MSB_FIRST ) {
                for ( int i = 0; i < tx_data.Length; ++i )
                    tx_buffer[2 + i] = tx_data[i];
                for ( int i = 0; i < tx_data.Length; ++i )
                    tx_buffer[10 + i] = rx_data[i];
                for ( int i = 0; i < tx_data.Length; ++i )
                    tx_buffer[18 + i] = rx_mask[i];
            } else {
                // Each byte is reversed on its own and the byte order is kept, matching the
                // per-byte reversal used for transfers.
                for ( int i = 0; i < tx_data.Length; ++i )
                    tx_buffer[2 + i] = brabevex.Stm32.ReverseBitOrder.Reverse( tx_data[i] );
                for ( int i = 0; i < tx_data.Length; ++i )
                    tx_buffer[10 + i] = brabevex.Stm32.ReverseBitOrder.Reverse( rx_data[i] );
                for ( int i = 0; i < tx_data.Length; ++i )
                    tx_buffer[18 + i] = brabevex.Stm32.ReverseBitOrder.Reverse( rx_mask[i] );
            }
            // The timeout is sent little-endian; for example, 500 ms goes out as F4 01.
            tx_buffer[26] = (byte)timeout;
            tx_buffer[27] = (byte)( timeout >> 8 );

            // This blocks until the device answers, which happens when the pattern matches or the
            // timeout ends; no reply payload is expected.
            this.m_board.SendReceiveMessage( Command.WAIT_FOR_SPI_DATA, tx_buffer, 0 );
        }
        /// <summary>
        /// Performs an SPI transfer with the device acting as master and asking the device to wait until the specified data pattern was received. This method will not block.
        /// </summary>
        /// <param name="tx_data">The TX data which will be send by the device while receiving RX data.</param>
        /// <param name="rx_data">The expected data to receive abort the operation and return.</param>
        /// <param name="rx_mask">Masks bits of the expected read back data.</param>
        /// <param name="bit_order">The bit order to be used during the transfer.</param>
        /// <param name="chip_select">Activates the chip select for each GPIO to be used as chip select when set.</param>
        /// <param name="timeout">Max time in ms to wait for expected data (resolution: 10ms).</param>
        public void WaitForDataAsync( byte[] tx_data, byte[] rx_data, byte[] rx_mask, BitOrder bit_order, bool[] chip_select, ushort timeout ) {
            if ( rx_data.Length != tx_data.Length )
                throw new ArgumentException( "The expected data is not valid." );
            if ( rx_mask.Length != tx_data.Length )
                throw new ArgumentException( "The mask for the expected data is not valid." );
            if ( tx_data.Length > 8 )
                throw new ArgumentException( "The data pattern cannot be longer than 8 bytes." );
            if ( chip_select.Length != this.m_board.Gpio.Count )
                throw new ArgumentException( "The length of the \"chip_select\" parameter has to match the number of available GPIO pins." );
            byte[] tx_buffer = new byte[28];
            tx_buffer[0] = BoolArrayToByte( chip_select );
            tx_buffer[1] = (byte)tx_data.Length;
            if ( bit_order == BitOrder.MSB_FIRST ) {
                for ( int i = 0; i < tx_data.Length; ++i )
                    tx_buffer[2 + i] = tx_data[i];
                for ( int i = 0; i < tx_data.Length; ++i )
                    tx_buffer[10 + i] = rx_data[i];
                for ( int i = 0; i < tx_data.Length; ++i )
                    tx_buffer[18 + i] = rx_mask[i];
            } else {
                for ( int i = 0; i < tx_data.Length; ++i )
                    tx_buffer[2 + i] = brabevex.Stm32.ReverseBitOrder.Reverse( tx_data[i] );
                for ( int i = 0; i < tx_data.Length; ++i )
                    tx_buffer[10 + i] = brabevex.Stm32.ReverseBitOrder.Reverse( rx_data[i] );
                for ( int i = 0; i < tx_data.Length; ++i )
                    tx_buffer[18 + i] = brabevex.Stm32.ReverseBitOrder.Reverse( rx_mask[i] );
            }
            tx_buffer[26] = (byte)timeout;
            tx_buffer[27] = (byte)( timeout >> 8 );
            // The counter is raised before sending, so an immediate reply is not rejected by
            // OnEvent as unannounced.
            lock ( this.m_event_lock ) {
                this.m_async_wait_for_data_cnt++;
            }
            // The completion arrives later through WaitForDataCompleted, and its Error carries the
            // device's result, such as TIMEOUT.
            this.m_board.SendMessage( Command.WAIT_FOR_SPI_DATA, tx_buffer );
        }
    }
}
