using System;
using System.Collections.Generic;
using System.IO;

namespace brabevex.SpiMaster
{
    /// <summary>
    /// This class implements the functionality for loading data to an SPI flash device via the target board.
    /// </summary>
    public class FlashProgrammer
    {
        #region Constants
        private const int WIDTH_LOG = 16;
        #endregion

        #region Member variables
        /// <summary>
        /// Device information of the board to execute the message.
        /// </summary>
        FlashDeviceInfo m_flash_device_info;

        /// <summary>
        /// Manufacturer and Device information of the board to execute the message.
        /// </summary>
        FlashManufacturerInfo m_flash_manufacturer_info;

        /// <summary>
        /// List of data already loaded, which is expected to be converted to page messages.
        /// </summary>
        List<DataChunk> m_img;

        /// <summary>
        /// List of message for chip erase.
        /// </summary>
        readonly List<MessageProcessor.Message> m_msgs_erase;

        private readonly List<MessageProcessor.Message> m_msgs_erase_bytes;

        /// <summary>
        /// List of messages for pages to load,
        /// where write enable and wait for the end of write are inserted.
        /// </summary>
        readonly List<MessageProcessor.Message> m_msgs_program;

        /// <summary>
        /// List of messages for verification, which reads the entire data.
        /// </summary>
        readonly List<MessageProcessor.Message> m_msgs_verify;

        private readonly List<MessageProcessor.Message> m_msgs_read_all;

        private readonly List<MessageProcessor.Message> m_msgs_read_first;

        /// <summary>
        /// Target board executing the messages.
        /// </summary>
        readonly Board m_board;

        /// <summary>
        /// True to enable communication with the chip.
        /// </summary>
        readonly bool[] m_chip_select;

        /// <summary>
        /// Progress value last reported by the progress event.
        /// </summary>
        private int m_reported_progress;

        /// <summary>
        /// True to use the alternative function: verification erases the first 128 kB instead of reading back,
        /// and reading covers only the first 128 kB.
        /// </summary>
        public bool AlternativeFunction { get; set; }

        /// <summary>
        /// Last exception text.
        /// </summary>
        public string LastExceptionText { get; set; }

        /// <summary>
        /// A device's file path.
        /// </summary>
        public string DeviceFile { get; set; }

        /// <summary>
        /// A image ifle path(=.hex extension).
        /// </summary>
        public string ImageFile { get; set; }
        #endregion

        #region Constructor
        /// <summary>
        /// Public constructor to generate class object.
        /// </summary>
        /// <param name="board">Target board object. Should be open to use further API.</param>
        /// <param name="chip_select">Chip select.</param>
        public FlashProgrammer(Board board, bool[] chip_select)
        {
            m_msgs_erase = new List<MessageProcessor.Message>();
            m_msgs_erase_bytes = new List<MessageProcessor.Message>();
            m_msgs_program = new List<MessageProcessor.Message>();
            m_msgs_verify = new List<MessageProcessor.Message>();
            m_msgs_read_all = new List<MessageProcessor.Message>();
            m_msgs_read_first = new List<MessageProcessor.Message>();

            m_board = board;
            m_chip_select = chip_select;
        }
        #endregion

        #region Private Functions
        /// <summary>
        /// Add to insert write enable command to the message list,
        /// as a spacial case of TransferDataTxMessage.
        /// </summary>
        /// <param name="msgs">Message list.</param>
        private void AddWriteEnable(List<MessageProcessor.Message> msgs)
        {
            MessageProcessor.MessageSpiDataTx msg = new MessageProcessor.MessageSpiDataTx();
            msg.ChipSelect = m_chip_select;
            msg.TxData = new byte[] { m_flash_device_info.CmdWriteEnable };
            msgs.Add(msg);
        }

        /// <summary>
        /// Add to insert a wait for the end of write to the message list.
        /// </summary>
        /// <param name="msgs">Message list.</param>
        /// <param name="timeout_ms">Timeout value in milliseconds, split into waits of at most 65535.</param>
        private void AddWaitInProgress(List<MessageProcessor.Message> msgs, uint timeout_ms)
        {
            // The status poll is repeated in slices of at most 65535 ms because Timeout is a
            // 16-bit field. For example, 150000 ms becomes waits of 65535, 65535 and 18930. A
            // timeout of zero adds no wait at all.
            while (timeout_ms > 0)
            {
                MessageProcessor.MessageSpiWaitForData msg = new MessageProcessor.MessageSpiWaitForData();
                msg.ChipSelect = m_chip_select;
                msg.TxData = new byte[] { m_flash_device_info.CmdReadStatus, 0x00 };
                msg.RxData = new byte[] { 0x00, 0x00 };
                // Only bit 0 of the status byte is compared against zero. The wait therefore
                // completes once that bit reads clear, while the first byte (sent during the
                // command) is ignored.
                msg.RxMask = new byte[] { 0x00, 0x01 };
                if (timeout_ms >= 65535)
                {
                    msg.Timeout = 65535;
                }
                else
                {
                    msg.Timeout = (UInt16)timeout_ms;
                }
                msgs.Add(msg);
                timeout_ms -= msg.Timeout;
            }
        }

        /// <summary>
        /// Erase the whole the flash memory in the chip.
        /// </summary>
        /// <param name="msgs">Message list.</param>
        private void AddChipErase(List<MessageProcessor.Message> msgs)
        {
            MessageProcessor.MessageSpiDataTx msg = new MessageProcessor.MessageSpiDataTx();
            msg.ChipSelect = m_chip_select;
            msg.TxData = new byte[] { m_flash_device_info.CmdChipErase };
            msgs.Add(msg);
        }

        /// <summary>
        /// Add to insert page program data to the message list,
        /// as a spacial case of TransferDataTxMessage.
        /// </summary>
        /// <param name="msgs">Message list.</param>
        /// <param name="data">A chunk of data.</param>
        private void AddWritePage(List<MessageProcessor.Message> msgs, DataChunk data)
        {
            // A page program must carry 1 to PageSize bytes. The Image setter splits chunks with
            // alignment to PageSize before calling this method, so it normally holds.
            if (data.Data.Count < 1 || data.Data.Count > m_flash_device_info.PageSize)
            {
                LastExceptionText="The data chunk contains an invalid number of bytes.";
                throw new ArgumentException("The data chunk contains an invalid number of bytes.");
            }
            // The end address is exclusive, so a chunk may end exactly at MemorySize.
            if (data.Address+data.Data.Count > m_flash_device_info.MemorySize)
            {
                LastExceptionText="The data chunk does not fit into the memory.";
                throw new ArgumentException("The data chunk does not fit into the memory.");
            }

            // write data
            MessageProcessor.MessageSpiDataTx msg = new MessageProcessor.MessageSpiDataTx();
            msg.ChipSelect = m_chip_select;
            // Frame layout is the command byte, then AddressLength address bytes (most significant
            // first), then the payload. For example, with a 3-byte address, 0x012345 is sent as 01
            // 23 45 and the data starts at index 4.
            msg.TxData = new byte[data.Data.Count + m_flash_manufacturer_info.AddressLength + 1];
            if (m_flash_manufacturer_info.AddressLength == 0x03)
            {
                msg.TxData[0] = m_flash_device_info.CmdPageProgram;
                // WIDTH_LOG is 16 and is used here as the shift for the third-from-last address
                // byte. The same constant also sets the 16-byte row width of the hex logs.
                msg.TxData[1] = (byte)((data.Address >> WIDTH_LOG) & 0xff);
                msg.TxData[2] = (byte)((data.Address >> 8) & 0xff);
                msg.TxData[3] = (byte)((data.Address >> 0) & 0xff);

                data.Data.CopyTo(msg.TxData, 4);
            }
            else
            {
                msg.TxData[0] = m_flash_device_info.CmdPageProgram;
                msg.TxData[1] = (byte)((data.Address >> 24) & 0xff);
                msg.TxData[2] = (byte)((data.Address >> WIDTH_LOG) & 0xff);
                msg.TxData[3] = (byte)((data.Address >> 8) & 0xff);
                msg.TxData[4] = (byte)((data.Address >> 0) & 0xff);

                data.Data.CopyTo(msg.TxData, 5);
            }
            msgs.Add(msg);
        }

        private void AddByteErase(List<MessageProcessor.Message> msgs, uint address)
        {
            MessageProcessor.MessageSpiDataTx msg = new MessageProcessor.MessageSpiDataTx();
            msg.ChipSelect = m_chip_select;
            msg.TxData = new byte[m_flash_manufacturer_info.AddressLength + 1];

            // The erase opcode depends on the address width: 0xD8 is used with a 3-byte address
            // and 0xDC otherwise. Each call erases the block starting at the given address.
            if (m_flash_manufacturer_info.AddressLength == 0x03)
            {
                msg.TxData[0] = (byte)0xD8;
                msg.TxData[1] = (byte)((address >> WIDTH_LOG) & 0xff);
                msg.TxData[2] = (byte)((address >> 8) & 0xff);
                msg.TxData[3] = (byte)((address >> 0) & 0xff);
            }
            else
            {
                msg.TxData[0] = (byte)0xDC;
                msg.TxData[1] = (byte)((address >> 24) & 0xff);
                msg.TxData[2] = (byte)((address >> WIDTH_LOG) & 0xff);
                msg.TxData[3] = (byte)((address >> 8) & 0xff);
                msg.TxData[4] = (byte)((address >> 0) & 0xff);
            }
            msgs.Add(msg);
        }

        /// <summary>
        /// Add to insert read data to the message list,
        /// as a spacial case of TransferDataTxMessage.
        /// </summary>
        /// <param name="msgs">Message list.</param>
        /// <param name="address">Address of the top.</param>
        /// <param name="count">Number of bytes to read.</param>
        private void AddRead(List<MessageProcessor.Message> msgs, uint address, int count)
        {
            // These checks keep the read inside the device. The first check rejects a start
            // address at or past the end, and the last check rejects a start plus length that runs
            // past MemorySize.
            if (address >= m_flash_device_info.MemorySize)
            {
                LastExceptionText="The specified start address is not valid.";
                throw new ArgumentException("The specified start address is not valid.");
            }
            if (count > m_flash_device_info.MemorySize)
            {
                LastExceptionText="The specified number of bytes is not valid.";
                throw new ArgumentException("The specified number of bytes is not valid.");
            }
            if ((address + count) > m_flash_device_info.MemorySize)
            {
                LastExceptionText="The specified combination of start address and number of bytes is not valid.";
                throw new ArgumentException("The specified combination of start address and number of bytes is not valid.");
            }
            MessageProcessor.MessageSpiDataTxRx msg = new MessageProcessor.MessageSpiDataTxRx();

            msg.ChipSelect = m_chip_select;
            // The buffer is sized for command, address and count bytes, so the reply is the same
            // length. The read data then starts at index AddressLength + 1, which is why
            // VerifyData, VerifyLogData and ShowLogData skip that many leading bytes.
            msg.TxData = new byte[count + m_flash_manufacturer_info.AddressLength + 1];
            if (m_flash_manufacturer_info.AddressLength == 0x03)
            {
                msg.TxData[0] = m_flash_device_info.CmdRead;
                msg.TxData[1] = (byte)((address >> WIDTH_LOG) & 0xff);
                msg.TxData[2] = (byte)((address >> 8) & 0xff);
                msg.TxData[3] = (byte)((address >> 0) & 0xff);
            }
            else
            {
                msg.TxData[0] = m_flash_device_info.CmdRead;
                msg.TxData[1] = (byte)((address >> 24) & 0xff);
                msg.TxData[2] = (byte)((address >> WIDTH_LOG) & 0xff);
                msg.TxData[3] = (byte)((address >> 8) & 0xff);
                msg.TxData[4] = (byte)((address >> 0) & 0xff);
            }
            msgs.Add(msg);
        }

        /// <summary>
        /// Add to insert verification message to the message list,
        /// to read the data back.
        /// </summary>
        /// <param name="msgs">Message list.</param>
        /// <param name="data">A chunk of data to read.</param>
        private void AddVerify(List<MessageProcessor.Message> msgs, DataChunk data)
        {
            AddRead(msgs, data.Address, data.Data.Count);
        }
        #endregion

        #region Public Functions
        public string[] SupportFlashDevices
        {
            get
            {
                List<string> names = new List<string>();
                foreach (FlashManufacturerInfo man in FlashInfo.Manufacturers)
                {
                    foreach (FlashDeviceInfo dev in man.Devices)
                    {
                        names.Add(man.Name + ": " + dev.Name);
                    }
                }
                return names.ToArray();
            }
        }

        public string DetectFlashDevice()
        {
            // Every list built from the detected device starts empty, so a repeated detection
            // leaves one read in each read list.
            m_msgs_erase.Clear();
            m_msgs_erase_bytes.Clear();
            m_msgs_read_all.Clear();
            m_msgs_read_first.Clear();

            m_board.SpiMaster.Mode = SpiMaster.OperationMode.UserControlled;

            // Command to get Device ID
            FlashManufacturerInfo manufacturer_info = null;
            FlashDeviceInfo device_info = null;
            byte[] flash_id = null;
            // Command 0x9F is followed by four dummy bytes. The reply byte at index 1 is the
            // manufacturer code, and indices 2 to 4 are the device ID bytes looked up below.
            flash_id = m_board.SpiMaster.TransferDataTxRx(new Byte[] { 0x9f, 0x00, 0x00, 0x00, 0x00 }, SpiMaster.BitOrder.MSB_FIRST, m_chip_select);

            manufacturer_info = FlashInfo.SearchManufacturer(flash_id[1]);
            if (manufacturer_info != null)
            {
                device_info = manufacturer_info.SearchDevice(new byte[] { flash_id[2], flash_id[3], flash_id[4] });
            }
            else
            {
                device_info = null;
            }

            // These fields are replaced even when detection fails. A null device then makes Image,
            // Program, Verify, ChipErase and ReadAll throw until a chip is detected.
            m_flash_manufacturer_info = manufacturer_info;
            m_flash_device_info = device_info;

            if (m_flash_device_info != null)
            {
                // For erasing all data in the device
                AddWriteEnable(m_msgs_erase);
                AddChipErase(m_msgs_erase);
                AddWaitInProgress(m_msgs_erase, m_flash_device_info.TimeoutChipErase);

                // For erasing the first 128 kB in 4 kB steps. The table holds no block erase
                // time, so each erase waits up to the chip erase time, its upper bound.
                for (uint address = 0; address < 0x20000; address += 0x1000)
                {
                    AddWriteEnable(m_msgs_erase_bytes);
                    AddByteErase(m_msgs_erase_bytes, address);
                    AddWaitInProgress(m_msgs_erase_bytes, m_flash_device_info.TimeoutChipErase);
                }

                // For reading all data in the device
                AddRead(m_msgs_read_all, 0x00000000, m_flash_device_info.MemorySize);
                AddRead(m_msgs_read_first, 0x00000000, 0x20000);
            }
            // An unknown manufacturer or device returns a descriptive string with the raw ID bytes
            // instead of throwing.
            if (m_flash_manufacturer_info==null)
            {
                return string.Format("Unknown ({0}): Unknown ({1:x2} {2:x2} {3:x2})", flash_id[1], flash_id[2], flash_id[3], flash_id[4]);
            }
            if (m_flash_device_info==null)
            {
                return string.Format("{0}: Unknown ({1:x2} {2:x2} {3:x2})", m_flash_manufacturer_info.Name, flash_id[2], flash_id[3], flash_id[4]);
            }
            byte[] bs = new byte[10];

            // These raw commands are sent only after a known device is found. They are sent
            // directly, before any message list runs.
            m_board.SpiMaster.TransferDataTx(new Byte[] { 0x06 }, SpiMaster.BitOrder.MSB_FIRST, m_chip_select);

            bs = new Byte[] { 0xB9, 0x80 };
            m_board.SpiMaster.TransferDataTx(bs, SpiMaster.BitOrder.MSB_FIRST, m_chip_select);

            return String.Format("{0}: {1}", m_flash_manufacturer_info.Name, m_flash_device_info.Name);
        }

        /// <summary>
        /// Assign image file of chunk of Intel HEX data to this property,
        /// to start programing or verification.
        /// </summary>
        public List<DataChunk> Image
        {
            set
            {
                // The page size and command bytes come from the detected device, so the message
                // lists can only be built after DetectFlashDevice.
                if (m_flash_device_info == null)
                {
                    LastExceptionText = "Please call DetectFlashDevice() first to detect SPI flash device.";
                    throw new Exception("Please call DetectFlashDevice() first to detect SPI flash device.");
                }
                m_img = value;

                m_msgs_program.Clear();
                m_msgs_verify.Clear();
                // Each chunk becomes a sequence of write enable, page program and status wait for
                // every page-aligned piece, plus a single read of the whole chunk for
                // verification.
                foreach (DataChunk data in value)
                {
                    foreach (DataChunk data_page in data.SplitWithAlignment(m_flash_device_info.PageSize))
                    {
                        AddWriteEnable(m_msgs_program);
                        AddWritePage(m_msgs_program, data_page);
                        AddWaitInProgress(m_msgs_program, m_flash_device_info.TimeoutPageProgram);
                    }
                    AddVerify(m_msgs_verify, data);
                }
            }
        }

        /// <summary>
        /// Execute messages.
        /// </summary>
        /// <param name="erase">True to execute m_msgs_erase.</param>
        /// <param name="program">True to execute m_msgs_program.</param>
        /// <param name="verify">True to execute m_msgs_verify.</param>
        /// <param name="read_all">True to execute m_msgs_read_all.</param>
        /// <returns>Null; read data is written to DeviceFile.</returns>
        private byte[] ExecuteMessages(bool erase, bool program, bool verify, bool read_all)
        {
            byte[] rx_data = null;

            if (m_flash_device_info == null)
            {
                LastExceptionText="Please call DetectFlashDevice() first to detect SPI flash device.";
                throw new Exception("Please call DetectFlashDevice() first to detect SPI flash device.");
            }
            if (m_img == null)
            {
                if (program || verify)
                {
                    LastExceptionText="Please pass the data to the Image property.";
                    throw new Exception("Please pass the data to the Image property.");
                }
            }

            // Progress is reset for each run so that the first status event is always reported.
            m_reported_progress = -1;

            m_board.SpiMaster.Mode = SpiMaster.OperationMode.UserControlled;

            // assemble list of message to execute in bulk
            List<MessageProcessor.Message> msgs = new List<MessageProcessor.Message>();
            if (erase)
            {
                msgs.AddRange(m_msgs_erase);
            }
            if (program)
            {
                msgs.AddRange(m_msgs_program);
            }
            // Under AlternativeFunction, read-back messages are never queued. A Verify call
            // instead appends the 128 kB erase sequence, and its comparison is turned off.
            if (verify && !AlternativeFunction)
            {
                msgs.AddRange(m_msgs_verify);
            }

            if (read_all)
            {
                if (!AlternativeFunction)
                {
                    msgs.AddRange(m_msgs_read_all);
                }
                else
                {
                    msgs.AddRange(m_msgs_read_first);
                }
            }

            // This branch is reached only through Verify, because Program passes verify as false
            // when AlternativeFunction is set.
            if (verify && !program && AlternativeFunction)
            {
                msgs.AddRange(m_msgs_erase_bytes);
                verify = false;
            }

            // execution here
            MessageProcessor Processor = new MessageProcessor(m_board);
            Processor.ExecuteStatus += MessageProcessor_ExecuteStatus;
            try
            {
                // A run that was cancelled did not finish, so it is reported as a failure instead
                // of returning as if it had succeeded.
                if (!Processor.Execute(msgs))
                {
                    LastExceptionText = "The operation has been cancelled.";
                    throw new Exception("The operation has been cancelled.");
                }
            }
            finally
            {
                Processor.ExecuteStatus -= MessageProcessor_ExecuteStatus;
            }

            // Checking the integrity of programmed data
            if (verify)
            {
                // On a mismatch, both hex dumps are written before throwing so that DeviceFile and
                // ImageFile can be compared.
                if (!VerifyData())
                {
                    VerifyLogData();
                    LastExceptionText = "The verification has been failed.\r\nCompare files: "+DeviceFile+"<->"+ImageFile;
                    throw new Exception("The verification has been failed.");
                }
            }

            // Read all of memory contents
            if (read_all)
            {
                // The read-all and read-first lists each hold a single read message, so [0]
                // carries the whole reply.
                MessageProcessor.MessageSpiDataTxRx msg = (MessageProcessor.MessageSpiDataTxRx)m_msgs_read_all[0];
                if (AlternativeFunction)
                {
                    msg = (MessageProcessor.MessageSpiDataTxRx)m_msgs_read_first[0];
                }
                ShowLogData(msg.RxData);
            }

            return rx_data;
        }

        /// <summary>
        /// Erase, program, and verify. Verification is skipped when AlternativeFunction is set.
        /// </summary>
        public void Program()
        {
            bool flag = false;
            if(!AlternativeFunction)
            {
                flag = true;
            }
            ExecuteMessages(true, true, flag, false);
        }

        /// <summary>
        /// Verify the programmed data.
        /// </summary>
        public void Verify()
        {
            ExecuteMessages(false, false, true, false);
        }

        /// <summary>
        /// Erase the whole data.
        /// </summary>
        public void ChipErase()
        {
            ExecuteMessages(true, false, false, false);
        }

        /// <summary>
        /// Read all data space.
        /// </summary>
        /// <returns>Null; the read data is written to DeviceFile.</returns>
        public byte[] ReadAll()
        {
            return ExecuteMessages(false, false, false, true);
        }

        private bool VerifyLogData()
        {
            bool returnVal = true;
            string messageStr;
            string deviceStr;

            StreamWriter deviceWriter = null;
            StreamWriter imageWriter = null;

            try
            {
                imageWriter = new StreamWriter(ImageFile);
                deviceWriter = new StreamWriter(DeviceFile);

                // Each chunk gets a header line, then rows of 16 bytes prefixed with their
                // address. The device file and the image file get identical layouts so they line
                // up line by line.
                for (int num = 0; num < m_img.Count; num++)
                {
                    DataChunk data = m_img[num];
                    uint startAddress = data.Address;

                    messageStr = "address:" + data.Address.ToString("X") + " / length: " + data.Data.Count.ToString();
                    imageWriter.WriteLine(messageStr);

                    deviceStr = "address:" + data.Address.ToString("X") + " / length: " + data.Data.Count.ToString();
                    deviceWriter.WriteLine(deviceStr);

                    // This pairs m_img[num] with m_msgs_verify[num]. The Image setter adds exactly
                    // one verify message per chunk in the same order, so both lists must stay in
                    // step.
                    MessageProcessor.MessageSpiDataTxRx msg = (MessageProcessor.MessageSpiDataTxRx)m_msgs_verify[num];

                    messageStr = startAddress.ToString("X04") + ": ";
                    deviceStr = startAddress.ToString("X04") + ": ";

                    for (int byteNum = 0; byteNum < data.Data.Count; byteNum++)
                    {
                        // The reply echoes the command and address positions first, so byte n of
                        // the chunk is at RxData[n + AddressLength + 1]. With a 3-byte address,
                        // byte 0 is at index 4.
                        if (msg.RxData[byteNum + m_flash_manufacturer_info.AddressLength + 1] != data.Data[byteNum])
                        {
                            returnVal = false;
                        }
                        deviceStr = deviceStr + msg.RxData[byteNum + m_flash_manufacturer_info.AddressLength + 1].ToString("X02") + " ";
                        messageStr = messageStr + data.Data[byteNum].ToString("X02") + " ";

                        // A row is flushed after every 16th byte, and the row address advances by
                        // 16. For example, a chunk at 0x100 produces rows at 0100, 0110, and so
                        // on.
                        if (byteNum % WIDTH_LOG == (WIDTH_LOG - 1))
                        {
                            imageWriter.WriteLine(messageStr);
                            deviceWriter.WriteLine(deviceStr);
                            startAddress += 16;
                            messageStr = startAddress.ToString("X04") + ": ";
                            deviceStr = startAddress.ToString("X04") + ": ";
                        }
                    }
                    // The row prefix is never empty, so the last row is always written, even when
                    // it holds only the address prefix.
                    if(messageStr!="")
                    {
                        imageWriter.WriteLine(messageStr);
                    }
                    if(deviceStr!="")
                    {
                        deviceWriter.WriteLine(deviceStr);
                    }
                }
            }
            finally
            {
                if (imageWriter != null)
                {
                    imageWriter.Close();
                }
                if (deviceWriter != null)
                {
                    deviceWriter.Close();
                }
            }
            return (returnVal);
        }

        private bool ShowLogData(byte[] RxData)
        {
            string tmpAllDeviceData = "";
            StreamWriter deviceWriter = null;
            bool flag = true;

            try
            {
                deviceWriter = new StreamWriter(DeviceFile);

                int opCount = 0;

                // The dump skips the command and address echo. Row offsets count from the first
                // data byte, not from the device address.
                for (int num = m_flash_manufacturer_info.AddressLength + 1; num <= RxData.Length - 1; num++)
                {
                    if (opCount % WIDTH_LOG == 0)
                    {
                        if (tmpAllDeviceData != "")
                        {
                            deviceWriter.WriteLine(tmpAllDeviceData);
                        }
                        tmpAllDeviceData = opCount.ToString("X04") + ":";
                    }
                    tmpAllDeviceData = tmpAllDeviceData + ' ' + RxData[num].ToString("X02");
                    opCount++;
                }
            }
            finally
            {
                // The final partial row is written in the finally block. If opening DeviceFile
                // throws, tmpAllDeviceData is still empty, so deviceWriter is not used while null.
                if (tmpAllDeviceData != "")
                {
                    deviceWriter.WriteLine(tmpAllDeviceData);
                }
                if (deviceWriter != null)
                {
                    deviceWriter.Close();
                }
            }
            return flag;
        }

        private bool VerifyData()
        {
            bool returnValue = true;

            for (int num = 0; num < m_img.Count; num++)
            {
                DataChunk data = m_img[num];
                // The index pairing with m_img relies on the Image setter adding one AddVerify per
                // chunk, in chunk order.
                MessageProcessor.MessageSpiDataTxRx msg = (MessageProcessor.MessageSpiDataTxRx)m_msgs_verify[num];
                for (int byteNum = 0; byteNum < data.Data.Count; byteNum++)
                {
                    if (msg.RxData[byteNum + m_flash_manufacturer_info.AddressLength + 1] != data.Data[byteNum])
                    {
                        returnValue = false;
                        return returnValue;
                    }
                }
            }
            return returnValue;
        }
        #endregion

        #region Events, Delegates, etc

        /// <summary>
        /// Progress event is called when a certain amount of data is processed.
        /// </summary>
        public event EventHandler<MessageProcessor.StatusEventArgs> Progress;

        /// <summary>
        /// Event arguments carrying a progress value.
        /// </summary>
        public class ProgressEventArgs : EventArgs
        {
            public int Progress { get; set; }
        }

        /// <summary>
        /// Callback for ExecuteStatus event of MessageProcessor class.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">E.</param>
        private void MessageProcessor_ExecuteStatus(object sender, MessageProcessor.StatusEventArgs e)
        {
            if (Progress == null)
            {
                return;
            }

            int progress = 0;
            // This avoids division by zero. For example, 37 of 200 executed messages gives 18,
            // because the integer division truncates.
            if (e.NumberOfMessages > 0)
            {
                progress = e.ExecutedMessages * 100 / e.NumberOfMessages;
            }

            Progress.Invoke(this, e);
            m_reported_progress = progress;
        }
        #endregion
        
        private bool WriteInstruction(byte instruction)
        {
            byte[] rx_data;
            long startTime = Environment.TickCount;

            m_board.SpiMaster.TransferDataTx(new Byte[] { 0x06 }, SpiMaster.BitOrder.MSB_FIRST, m_chip_select);
            rx_data = m_board.SpiMaster.TransferDataTxRx(new Byte[] { 0x05, 0x00 }, SpiMaster.BitOrder.MSB_FIRST, m_chip_select);

            m_board.SpiMaster.TransferDataTx(new Byte[] { instruction }, SpiMaster.BitOrder.MSB_FIRST, m_chip_select);

            rx_data = m_board.SpiMaster.TransferDataTxRx(new Byte[] { 0x05, 0x00 }, SpiMaster.BitOrder.MSB_FIRST, m_chip_select);
            // This loop busy-waits on status bit 0 with no timeout, so it never returns while the
            // bit stays set.
            while ((rx_data[1] & 0x01) != 0)
            {
                rx_data = m_board.SpiMaster.TransferDataTxRx(new Byte[] { 0x05, 0x00 }, SpiMaster.BitOrder.MSB_FIRST, m_chip_select);
            }

            double millisecond = Environment.TickCount - startTime;
            String.Format("Time: {0:f}ms", millisecond);
            return true;
        }

        private bool ReadWriteData(int address, byte[] data_in, byte[] data_out)
        {
            byte[] tx_data, rx_data;
            if (data_out == null)
            {
                // The frame is five bytes (a command and a 4-byte address) plus data_in.Length
                // bytes. The received data is copied from offset 5 onward.
                int length = data_in.Length - 1;
                tx_data = new byte[length + 6];
                tx_data[0] = 0x13;
                tx_data[1] = (byte)((address >> 24) & 0xff);
                tx_data[2] = (byte)((address >> WIDTH_LOG) & 0xff);
                tx_data[3] = (byte)((address >> 8) & 0xff);
                tx_data[4] = (byte)((address >> 0) & 0xff);
                for (int num = 0; num <= length; num++)
                {
                    tx_data[num + 5] = 0x00;
                }
                rx_data = m_board.SpiMaster.TransferDataTxRx(tx_data, SpiMaster.BitOrder.MSB_FIRST, m_chip_select);
                for (int num = 0; num <= length; num++)
                {
                    data_in[num] = rx_data[num + 5];
                }
            }
            else
            {
                int length = data_out.Length - 1;
                tx_data = new byte[length + 6];
                tx_data[0] = 0x12;
                tx_data[1] = (byte)((address >> 24) & 0xff);
                tx_data[2] = (byte)((address >> WIDTH_LOG) & 0xff);
                tx_data[3] = (byte)((address >> 8) & 0xff);
                tx_data[4] = (byte)((address >> 0) & 0xff);
                for (int num = 0; num <= length; num++)
                {
                    tx_data[num + 5] = data_out[num];
                }

                m_board.SpiMaster.TransferDataTx(new byte[] { 0x06 }, SpiMaster.BitOrder.MSB_FIRST, m_chip_select);

                rx_data = m_board.SpiMaster.TransferDataTxRx(new Byte[] { 0x05, 0x00 }, SpiMaster.BitOrder.MSB_FIRST, m_chip_select);
                // The loop first polls until status bit 1 is set before sending the data, and then
                // polls until bit 0 clears. Neither loop has a timeout.
                while ((rx_data[1] & 0x02) == 0)
                {
                    rx_data = m_board.SpiMaster.TransferDataTxRx(new Byte[] { 0x05, 0x00 }, SpiMaster.BitOrder.MSB_FIRST, m_chip_select);
                }

                m_board.SpiMaster.TransferDataTx(tx_data, SpiMaster.BitOrder.MSB_FIRST, m_chip_select);

                rx_data = m_board.SpiMaster.TransferDataTxRx(new Byte[] { 0x05, 0x00 }, SpiMaster.BitOrder.MSB_FIRST, m_chip_select);
                while ((rx_data[1] & 0x01) != 0)
                {
                    rx_data = m_board.SpiMaster.TransferDataTxRx(new Byte[] { 0x05, 0x00 }, SpiMaster.BitOrder.MSB_FIRST, m_chip_select);
                }
            }
            return true;
        }
    }
}
