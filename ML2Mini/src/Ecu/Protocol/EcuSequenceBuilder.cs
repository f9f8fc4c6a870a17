/*
 * Builds the command sequences for reading and for flashing one ECU, as a list of exchange
 * storages that other code runs later. The read path asks the user whether to read only the
 * calibration range. It then queues one read request per chunk of up to 48 bytes, each with a mask
 * so that only the echoed request header is checked. The write path decides from the image length
 * and contents which blocks to flash. For each block it queues an erase, then CRC-protected
 * 48-byte write frames that skip chunks made up only of 255 bytes. Calibration writes end with a
 * check command pair and a 48-byte EEPROM write. Every command goes through the shared session,
 * and the script events are attached to the last item of the storage after each write.
 */
namespace Ecu.Protocol
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;
    using System.Windows.Forms;
    using CarExchangeStorageLib;
    using ML2Mini;
    
    
    internal partial class EcuSequenceBuilder : ECUHelper
    {
        /// <summary>
        /// The numeric values are sent as the block byte in erase and write frames, so they cannot
        /// be renumbered.
        /// </summary>
        internal enum EcuBlockId
        {
            Calibration = 129,
            Program = 130,
            Eeprom = 131
        }

        /// <summary>
        /// Shared by every sequence this instance builds; all commands are queued through it rather
        /// than sent directly.
        /// </summary>
        private TransportHost.ExchangeSession session = new TransportHost.ExchangeSession();

        public EcuSequenceBuilder(ECUType type) : base(type)
        {
        }
        
        /// <summary>
        /// Only reading and writing are offered; the array is rebuilt on each get.
        /// </summary>
        public override ECUFunctions[] ecuFunctions
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return new ECUFunctions[] {
                        ECUFunctions.Read,
                        ECUFunctions.Write};
            }
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string GetProtocolData()
        {
            return global::ML2Mini.Properties.Resources.z8565Q6De();
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool GenerateReadSequence(ref List<IExchangeStorage> storages, object fileName)
        {
            // Read flow: a marker entry with command 62, one command 53 request per chunk, then a
            // closing command 62 entry whose script text includes the file name.
            uint startAddress;
            uint readAddress;
            uint endAddress;
            uint address;
            byte blockSize;
            string description;
            byte[] request;
            byte[] expected;
            byte[] mask;
            IExchangeStorage storage;
            IScriptableExchangeData data;
            if (storages == null)
            {
                return false;
            }
            startAddress = 0;
            // Reading always begins at 32768, whatever startAddress is; startAddress only feeds
            // the size and start shown in the description texts.
            readAddress = 32768;
            endAddress = 262143;
            // A Yes answer narrows the read to the calibration span 32768 to 65519 (32752 bytes);
            // otherwise the read runs to 262143.
            if (MessageBox.Show(MessageStrings.StringTable.GetString(18022), MessageStrings.StringTable.GetString(18082), MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                startAddress = 32768;
                endAddress = 65519;
            }
            description = string.Concat(new string[] {
                    MessageStrings.StringTable.GetString(18106),
                    string.Format(MessageStrings.StringTable.GetString(6124), startAddress),
                    MessageStrings.StringTable.GetString(18176),
                    string.Format(MessageStrings.StringTable.GetString(6124), endAddress - startAddress + 1),
                    MessageStrings.StringTable.GetString(18238)});
            storage = new CoExchangeStorageClass();
            storages.Add(storage);
            if (!this.session.ProtocolIniWrite(storage, 62, new byte[0], new byte[0], true))
            {
                return false;
            }
            // Takes the storage's last item, the one the preceding write is expected to have
            // added, so that the script event attaches to it.
            data = ((IScriptableExchangeData) (storage.get_Items(storage.count - 1)));
            data.SetScriptEventByName(MessageStrings.StringTable.GetString(4270), MessageStrings.StringTable.GetString(18266) + description + MessageStrings.StringTable.GetString(18292));
            address = readAddress;
            while (address <= endAddress)
            {
                blockSize = 48;
                // Clamps the final chunk so that no request reads past endAddress.
                if (endAddress + 1 - address < blockSize)
                {
                    blockSize = (byte)(endAddress + 1 - address);
                }
                // Starting from 32768 in 48-byte steps, the loop lands exactly on 49136 (32768 +
                // 341 × 48). A 16-byte read there realigns it to 49152, so that stepping by 48
                // later lands on 65520.
                if (address == 49136)
                {
                    blockSize = 16;
                }
                // The 16 bytes from 65520 to 65535 are never read. In a full read the loop jumps
                // to 65536, and 48-byte steps then end exactly at 262143 (4096 chunks). In a
                // calibration-only read the loop has already stopped, because the chunk at 65472
                // ends at 65519.
                if (address == 65520)
                {
                    address += 16;
                    continue;
                }
                request = new byte[5];
                // Request layout: byte 128, the three address bytes taken as GetByte indices 2, 1,
                // 0, then the chunk length.
                request[0] = 128;
                request[1] = GetByte(address, 2);
                request[2] = GetByte(address, 1);
                request[3] = GetByte(address, 0);
                request[4] = blockSize;
                // The expected reply is the five request bytes echoed, followed by blockSize data
                // bytes and two more bytes. For a 48-byte chunk that is 5 + 48 + 2 = 55 bytes.
                expected = new byte[request.Length + blockSize + 2];
                for (int index = 0; index < expected.Length; index++)
                {
                    if (index < request.Length)
                    {
                        expected[index] = request[index];
                    }
                    else
                    {
                        expected[index] = 0;
                    }
                }
                // A mask byte of 255 compares the echoed header; a 0 leaves the data and trailing
                // bytes unchecked, since their values are unknown.
                mask = new byte[expected.Length];
                for (int index = 0; index < mask.Length; index++)
                {
                    if (index < request.Length)
                    {
                        mask[index] = 255;
                    }
                    else
                    {
                        mask[index] = 0;
                    }
                }
                if (!this.session.ProtocolIniWrite(storage, 53, request, expected, mask, true))
                {
                    return false;
                }
                data = ((IScriptableExchangeData) (storage.get_Items(storage.count - 1)));
                data.SetScriptEventByName(MessageStrings.StringTable.GetString(6060), string.Concat(new string[] {
                        MessageStrings.StringTable.GetString(18300),
                        string.Format(MessageStrings.StringTable.GetString(6124), address),
                        MessageStrings.StringTable.GetString(18338),
                        string.Format(MessageStrings.StringTable.GetString(6124), blockSize),
                        MessageStrings.StringTable.GetString(18408)}));
                // The size actually requested is added, which covers the 16-byte step at 49136 and
                // the shorter tail chunk.
                address += blockSize;
            }
            if (!this.session.ProtocolIniWrite(storage, 62, new byte[0], new byte[0], true))
            {
                return false;
            }
            data = ((IScriptableExchangeData) (storage.get_Items(storage.count - 1)));
            data.SetScriptEventByName(MessageStrings.StringTable.GetString(4270), string.Concat(new string[] {
                    MessageStrings.StringTable.GetString(18416),
                    string.Format(MessageStrings.StringTable.GetString(6124), startAddress),
                    MessageStrings.StringTable.GetString(18456),
                    string.Format(MessageStrings.StringTable.GetString(6124), endAddress - startAddress + 1),
                    MessageStrings.StringTable.GetString(18464),
                    ((string)fileName).Replace(MessageStrings.StringTable.GetString(1512), MessageStrings.StringTable.GetString(1518)),
                    MessageStrings.StringTable.GetString(18474)}));
            return true;
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool GenerateWriteSequence(ref List<IExchangeStorage> storages, byte[] image, object fileName)
        {
            bool calibrationChanged;
            int index;
            bool calibrationOnly;
            if (storages == null)
            {
                return false;
            }
            // The calibration is counted as changed only for a full 262144-byte image with at
            // least one byte other than 255 in 32768 to 65519. A full image with an all-255
            // calibration span is rejected below.
            calibrationChanged = false;
            if (image.Length == 262144)
            {
                index = 32768;
                while (index < 65520)
                {
                    if (255 != image[index])
                    {
                        calibrationChanged = true;
                        break;
                    }
                    index++;
                }
            }
            calibrationOnly = false;
            // An image of 32752 to 32768 bytes (the whole calibration span) is treated as
            // calibration alone, with its data starting at index 0 instead of 32768.
            if ((image.Length >= 32752) && (image.Length <= 32768))
            {
                calibrationOnly = true;
            }
            // An image that matches neither case is rejected after a message box, and nothing is
            // added to storages.
            if (!calibrationChanged && !calibrationOnly)
            {
                MessageBox.Show(MessageStrings.StringTable.GetString(18484), MessageStrings.StringTable.GetString(4172));
                return false;
            }
            if (calibrationChanged)
            {
                // Declining this prompt also queues the program block in its own storage, placed
                // ahead of the calibration storage. Answering Yes skips the program block, and
                // only the calibration is flashed.
                if (MessageBox.Show(MessageStrings.StringTable.GetString(4188), MessageStrings.StringTable.GetString(4246), MessageBoxButtons.YesNo) != DialogResult.Yes)
                {
                    if (!this.TryAppendStorage(ref storages, image, fileName))
                    {
                        return false;
                    }
                }
            }
            // The calibration sequence is built in both accepted cases; calibrationOnly selects
            // source offset 0 instead of 32768.
            return this.TryBuildBlockSequence(ref storages, image, calibrationOnly, fileName);
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryAppendStorage(ref List<IExchangeStorage> storages, byte[] image, object fileName)
        {
            IExchangeStorage storage;
            storage = new CoExchangeStorageClass();
            storages.Add(storage);
            if (!this.EraseBlock(storage, EcuBlockId.Program, 15000d))
            {
                return false;
            }
            return this.WriteRange(storage, EcuBlockId.Program, 65536, 262143, image, 65536, 48, false);
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryBuildBlockSequence(ref List<IExchangeStorage> storages, byte[] image, bool calibrationOnly, object fileName)
        {
            IExchangeStorage storage;
            storage = new CoExchangeStorageClass();
            storages.Add(storage);
            if (!this.EraseBlock(storage, EcuBlockId.Calibration, 15000d))
            {
                return false;
            }
            // The range is 32752 bytes long. With offset 0, a calibration-only image of that exact
            // minimum length supplies source indices 0 to 32751.
            if (!this.WriteRange(storage, EcuBlockId.Calibration, 32768, 65519, image, calibrationOnly ? 0u : 32768u, 48, false))
            {
                return false;
            }
            if (!this.RunBlockCheck(storage))
            {
                return false;
            }
            return this.WriteEepromBlock(storage);
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool WriteRange(IExchangeStorage storage, EcuBlockId block, uint startAddress, uint endAddress, byte[] source, uint sourceOffset, uint maxChunk, bool waitForResponse)
        {
            uint length;
            uint offset;
            uint chunk;
            uint index;
            bool hasData;
            uint address;
            byte[] frame;
            ushort crc;
            length = endAddress - startAddress + 1;
            if (!this.IsKnownRange(block, startAddress, endAddress))
            {
                return false;
            }
            if (maxChunk != 48)
            {
                return false;
            }
            offset = 0;
            while (offset < length)
            {
                chunk = length - offset;
                if (maxChunk < chunk)
                {
                    chunk = maxChunk;
                }
                hasData = false;
                index = 0;
                while (index < chunk)
                {
                    // A chunk made up only of 255 bytes gets no frame, so those addresses are
                    // skipped on the ECU side.
                    if (255 != source[sourceOffset + offset + index])
                    {
                        hasData = true;
                        break;
                    }
                    index++;
                }
                if (hasData)
                {
                    address = startAddress + offset;
                    // Frame layout: block id, three address bytes, chunk length, the data, then
                    // two CRC bytes. For a 48-byte chunk that is 7 + 48 = 55 bytes.
                    frame = new byte[7 + chunk];
                    frame[0] = (byte)block;
                    frame[1] = GetByte(address, 2);
                    frame[2] = GetByte(address, 1);
                    frame[3] = GetByte(address, 0);
                    frame[4] = (byte)chunk;
                    Array.Copy(source, offset + sourceOffset, frame, 5L, chunk);
                    // The CRC is seeded with 65535 and first run over the command byte 52 alone,
                    // with no final XOR. It then continues over every frame byte except the two
                    // CRC slots, with a final XOR of 65535.
                    crc = this.ComputeCrc(65535, new byte[] {
                                52}, 1, 0);
                    crc = this.ComputeCrc(crc, frame, frame.Length - 2, 65535);
                    // The CRC is stored as GetByte index 0 followed by index 1.
                    frame[frame.Length - 2] = GetByte(crc, 0);
                    frame[frame.Length - 1] = GetByte(crc, 1);
                    // Each frame expects the single reply byte 2. waitForResponse is passed
                    // through unchanged.
                    if (!this.session.ProtocolIniWrite(storage, 52, frame, new byte[] {
                                2}, waitForResponse))
                    {
                        return false;
                    }
                }
                offset += chunk;
            }
            return true;
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool RunBlockCheck(IExchangeStorage storage)
        {
            IScriptableExchangeData data;
            // Command 49 is sent with block byte 130 (the Program id) and 0, and [130, 1] is
            // expected back. The second entry sends [130, 1] and waits, with no reply bytes given,
            // and the script event goes on that second entry.
            if (!this.session.ProtocolIniWrite(storage, 49, new byte[] {
                        130, 0}, new byte[] {
                        130, 1}, false))
            {
                return false;
            }
            if (!this.session.ProtocolIniWrite(storage, 49, new byte[] {
                        130, 1}, new byte[0], true))
            {
                return false;
            }
            data = ((IScriptableExchangeData) (storage.get_Items(storage.count - 1)));
            data.SetScriptEventByName(MessageStrings.StringTable.GetString(6060), MessageStrings.StringTable.GetString(18790));
            return true;
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool WriteEepromBlock(IExchangeStorage storage)
        {
            byte[] content;
            IScriptableExchangeData data;
            // All 48 bytes are zero, never 255, so WriteRange always emits exactly one frame. The
            // three script events therefore land on that frame.
            content = new byte[48];
            if (!this.WriteRange(storage, EcuBlockId.Eeprom, 0, 47, content, 0, 48, true))
            {
                return false;
            }
            data = ((IScriptableExchangeData) (storage.get_Items(storage.count - 1)));
            data.SetScriptEventByName(MessageStrings.StringTable.GetString(4270), MessageStrings.StringTable.GetString(18840));
            data.SetScriptEventByName(MessageStrings.StringTable.GetString(6060), MessageStrings.StringTable.GetString(18896));
            data.SetScriptEventByName(MessageStrings.StringTable.GetString(4398), MessageStrings.StringTable.GetString(18896));
            return true;
        }
        
        /// <summary>
        /// Erases a block before its chunks are written: command 49 with the block id, then the
        /// timeout script event on it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool EraseBlock(IExchangeStorage storage, EcuBlockId block, double timeout)
        {
            IScriptableExchangeData data;
            // The block id byte is both sent and expected back as the reply.
            if (!this.session.ProtocolIniWrite(storage, 49, new byte[] {
                        (byte)block}, new byte[] {
                        (byte)block}, true))
            {
                return false;
            }
            data = ((IScriptableExchangeData) (storage.get_Items(storage.count - 1)));
            // The timeout is concatenated into the event text; 15000d formats as 15000.
            data.SetScriptEventByName(MessageStrings.StringTable.GetString(4270), MessageStrings.StringTable.GetString(4298) + timeout + MessageStrings.StringTable.GetString(4392));
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsKnownRange(EcuBlockId block, uint startAddress, uint endAddress)
        {
            // A reversed range is rejected before any block is matched.
            if (startAddress > endAddress)
            {
                return false;
            }
            // Program and Calibration are accepted only with their exact bounds, while Eeprom
            // accepts any end address as long as it starts at 0. Every other combination is traced
            // and rejected.
            if ((block == EcuBlockId.Program) && (startAddress == 65536) && (endAddress == 262143))
            {
                return true;
            }
            if ((block == EcuBlockId.Calibration) && (startAddress == 32768) && (endAddress == 65519))
            {
                return true;
            }
            if ((block == EcuBlockId.Eeprom) && (startAddress == 0))
            {
                return true;
            }
            Trace.WriteLine(MessageStrings.StringTable.GetString(4502));
            return false;
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        private ushort ComputeCrc(ushort initial, byte[] data, int length, ushort finalXor)
        {
            ushort crc;
            int index;
            byte value;
            // Throws when length is larger than the array. A length of 0 returns initial XOR
            // finalXor.
            if (data.Length < length)
            {
                throw new Exception(MessageStrings.StringTable.GetString(18944));
            }
            crc = initial;
            index = 0;
            while (index < length)
            {
                value = data[index];
                for (int bit = 0; bit < 8; bit++)
                {
                    // When the low bit of crc XOR the data bit is 0, crc is only shifted.
                    // Otherwise it is shifted and then XORed with the polynomial.
                    if (((crc ^ value) & 1) == 0)
                    {
                        crc >>= 1;
                    }
                    else
                    {
                        crc = (ushort)((crc >> 1) ^ 33800);
                    }
                    value >>= 1;
                }
                index += 1;
            }
            return (ushort)(crc ^ finalXor);
        }
    }
}
