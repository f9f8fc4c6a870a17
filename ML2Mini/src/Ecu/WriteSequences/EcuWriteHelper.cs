/*
 * Builds KWP2000 flash-write scripts for the four listed ME17.9.7 unit types and queues them into
 * exchange storages; nothing is transmitted here, since every step only appends
 * request/expected-response items to a storage. GenerateWriteSequence picks a per-type routine,
 * which adds one or more storages to the caller's list and calls WriteCommandWithRetry once per
 * flash region. Each region is erased (EraseMemory), then downloaded in chunks (WriteMemory), then
 * passed to FinishWriteSession. Items are built by SidPackWithResult, and CheckMemoryZone bounds
 * every address range to 2684354560..2701131775, a window of 16777216 bytes.
 */
using ML2Mini;
using System;
using System.Collections.Generic;
using System.Text;
using CarExchangeStorageLib;
using System.Diagnostics;
using ML2Mini.Properties;

namespace Ecu.WriteSequences
{
    partial class EcuWriteHelper : ECUHelper
    {
        public EcuWriteHelper(ECUType type) : base(type)
        {
        }

        /// <summary>
        /// Builds a new one-element array on every read, so this helper reports Write as its only
        /// function.
        /// </summary>
        public override ECUFunctions[] ecuFunctions
        {
            get
            {
                return new ECUFunctions[] { ECUFunctions.Write };
            }
        }

        public override string GetProtocolData()
        {
            return Resources.ProtocolStr;
        }

        /// <summary>
        /// Returns false for a null list or an unlisted unit type. The helpers below write into the
        /// storages they add to the list.
        /// </summary>
        public override bool GenerateWriteSequence(ref List<IExchangeStorage> exchangeStorages, byte[] flashData, object inputFileName)
        {
            // Any storage added before a later step fails stays in the caller's list, so on false
            // the list may hold a partly built script.
            bool flag = false;
            if (exchangeStorages == null)
            {
                return false;
            }
            switch (ecuType)
            {
                // VAZ and UAZ_M_E3 produce identical items; both routines write the same three
                // regions in the same order.
                case ECUType.ME17_9_7_VAZ:
                    flag = GenerateWriteSequence_ME1797_VAZ(ref exchangeStorages, flashData);
                    break;
                case ECUType.ME17_9_7_UAZ_M_E3:
                    flag = GenerateWriteSequence_ME1797_UAZ_M_E3(ref exchangeStorages, flashData);
                    break;
                case ECUType.ME17_9_7_UAZ_ME_E3:
                    flag = GenerateWriteSequence_ME1797_UAZ_ME_E3(ref exchangeStorages, flashData);
                    break;
                case ECUType.ME17_9_7_UAZ_M_ME_E4:
                    flag = GenerateWriteSequence_ME1797_UAZ_M_ME_E4(ref exchangeStorages, flashData);
                    break;
                default:
                    return false;
            }
            return flag;
        }

        private bool GenerateWriteSequence_ME1797_VAZ(ref List<IExchangeStorage> exchangeStorages, byte[] flashData)
        {
            // The new storage is fetched back by index, so every item of this variant lands in the
            // storage just appended, not in earlier ones.
            exchangeStorages.Add(new CoExchangeStorageClass());
            IExchangeStorage exchangeStorage = exchangeStorages[exchangeStorages.Count - 1];
            // The && chain stops at the first false, so later regions are not queued. In every
            // call startAddrData equals addrSessStart minus 2684354560, making the flashData index
            // equal to the address's offset from the window base; for example 2684616704 maps to
            // index 262144.
            if (WriteCommandWithRetry(exchangeStorage, flashData, 2684354560u, 2684387327u, 2684387327u, flashData, 0u, 240u, normalSession: true, opcodeWriteMask: false, 15000.0, 15000.0) && WriteCommandWithRetry(exchangeStorage, flashData, 2684616704u, 2685403135u, 2685403135u, flashData, 262144u, 240u, normalSession: true, opcodeWriteMask: false, 15000.0, 15000.0) && WriteCommandWithRetry(exchangeStorage, flashData, 2684485632u, 2684616703u, 2684616703u, flashData, 131072u, 240u, normalSession: true, opcodeWriteMask: false, 15000.0, 15000.0))
            {
                return true;
            }
            return false;
        }

        private bool GenerateWriteSequence_ME1797_UAZ_M_E3(ref List<IExchangeStorage> exchangeStorages, byte[] flashData)
        {
            exchangeStorages.Add(new CoExchangeStorageClass());
            IExchangeStorage exchangeStorage = exchangeStorages[exchangeStorages.Count - 1];
            if (WriteCommandWithRetry(exchangeStorage, flashData, 2684354560u, 2684387327u, 2684387327u, flashData, 0u, 240u, normalSession: true, opcodeWriteMask: false, 15000.0, 15000.0) && WriteCommandWithRetry(exchangeStorage, flashData, 2684616704u, 2685403135u, 2685403135u, flashData, 262144u, 240u, normalSession: true, opcodeWriteMask: false, 15000.0, 15000.0) && WriteCommandWithRetry(exchangeStorage, flashData, 2684485632u, 2684616703u, 2684616703u, flashData, 131072u, 240u, normalSession: true, opcodeWriteMask: false, 15000.0, 15000.0))
            {
                return true;
            }
            return false;
        }

        private bool GenerateWriteSequence_ME1797_UAZ_ME_E3(ref List<IExchangeStorage> exchangeStorages, byte[] flashData)
        {
            exchangeStorages.Add(new CoExchangeStorageClass());
            IExchangeStorage exchangeStorage = exchangeStorages[exchangeStorages.Count - 1];
            // The first region erases up to 2684436479 but writes only up to addrSend 2684432383:
            // 45056 bytes downloaded out of 49152 erased. This is the only variant that passes
            // opcodeWriteMask true.
            if (WriteCommandWithRetry(exchangeStorage, flashData, 2684387328u, 2684436479u, 2684432383u, flashData, 32768u, 240u, normalSession: true, opcodeWriteMask: true, 15000.0, 15000.0) && WriteCommandWithRetry(exchangeStorage, flashData, 2684616704u, 2685403135u, 2685403135u, flashData, 262144u, 240u, normalSession: true, opcodeWriteMask: true, 15000.0, 15000.0) && WriteCommandWithRetry(exchangeStorage, flashData, 2684354560u, 2684387327u, 2684387327u, flashData, 0u, 240u, normalSession: true, opcodeWriteMask: true, 15000.0, 15000.0) && WriteCommandWithRetry(exchangeStorage, flashData, 2684485632u, 2684616703u, 2684616703u, flashData, 131072u, 240u, normalSession: true, opcodeWriteMask: true, 15000.0, 15000.0))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike the other variants, each region gets its own storage and a 3000 ms end-of-session
        /// timeout; each region goes into the storage added just before it.
        /// </summary>
        private bool GenerateWriteSequence_ME1797_UAZ_M_ME_E4(ref List<IExchangeStorage> exchangeStorages, byte[] flashData)
        {
            exchangeStorages.Add(new CoExchangeStorageClass());
            // Each region is erased and written whole, in 240-byte TransferData chunks, before the
            // next storage is added; a false return leaves the earlier storages in the list.
            if (!WriteCommandWithRetry(exchangeStorages[exchangeStorages.Count - 1], flashData, 2684387328u, 2684436479u, 2684436479u, flashData, 32768u, 240u, normalSession: true, opcodeWriteMask: false, 15000.0, 3000.0))
            {
                return false;
            }
            exchangeStorages.Add(new CoExchangeStorageClass());
            if (!WriteCommandWithRetry(exchangeStorages[exchangeStorages.Count - 1], flashData, 2684354560u, 2684387327u, 2684387327u, flashData, 0u, 240u, normalSession: true, opcodeWriteMask: false, 15000.0, 3000.0))
            {
                return false;
            }
            exchangeStorages.Add(new CoExchangeStorageClass());
            if (!WriteCommandWithRetry(exchangeStorages[exchangeStorages.Count - 1], flashData, 2684616704u, 2685403135u, 2685403135u, flashData, 262144u, 240u, normalSession: true, opcodeWriteMask: false, 15000.0, 3000.0))
            {
                return false;
            }
            exchangeStorages.Add(new CoExchangeStorageClass());
            if (!WriteCommandWithRetry(exchangeStorages[exchangeStorages.Count - 1], flashData, 2684485632u, 2684616703u, 2684616703u, flashData, 131072u, 240u, normalSession: true, opcodeWriteMask: false, 15000.0, 3000.0))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Erase covers addrSessStart..addrSessEnd, while the write covers addrSessStart..addrSend.
        /// dataToSend is accepted but never used; the bytes come from bytesToExecuteWriteFrom. With
        /// normalSession false, FinishWriteSession is skipped, and every caller here passes true.
        /// </summary>
        private bool WriteCommandWithRetry(IExchangeStorage exchangeStorageForECUReadWrite, byte[] bytesToExecuteWriteFrom, uint addrSessStart, uint addrSessEnd, uint addrSend, byte[] dataToSend, uint startAddrData, uint lenData, bool normalSession, bool opcodeWriteMask, double timeOutInServiceMode, double timeOutEndSessForRepeat)
        {
            // Erasing must come first, because the download items are appended after the erase
            // items and the storage is replayed in order.
            if (!EraseMemory(exchangeStorageForECUReadWrite, addrSessStart, addrSessEnd, timeOutInServiceMode))
            {
                return false;
            }
            if (!WriteMemory(exchangeStorageForECUReadWrite, addrSessStart, addrSend, bytesToExecuteWriteFrom, startAddrData, lenData))
            {
                return false;
            }
            if (!normalSession)
            {
                return true;
            }
            if (!FinishWriteSession(exchangeStorageForECUReadWrite, addrSessStart, addrSend, bytesToExecuteWriteFrom, startAddrData, opcodeWriteMask, timeOutEndSessForRepeat))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Queues a scriptable SID 49 item whose data is the byte 2 followed by three GetByte
        /// results for addrStart and three for addrEnd, with a response of {2}. A SID 51 item with
        /// data {2} follows. Returns false only if the range fails CheckMemoryZone.
        /// </summary>
        private bool EraseMemory(IExchangeStorage exchangeStorage, uint addrStart, uint addrEnd, double timeOut)
        {
            if (!CheckMemoryZone(addrStart, addrEnd))
            {
                return false;
            }
            if (!SendWithoutACK(exchangeStorage, 49, new byte[7] { 2, GetByte(addrStart, 2), GetByte(addrStart, 1), GetByte(addrStart, 0), GetByte(addrEnd, 2), GetByte(addrEnd, 1), GetByte(addrEnd, 0) }, new byte[1] { 2 }, true))
            {
                return false;
            }
            // Item count-1 is the one SendWithoutACK just appended, so this cast relies on no
            // other item being added in between; the timeout value is concatenated between two
            // table strings as script text.
            IScriptableExchangeData scriptableExchangeData = (IScriptableExchangeData)exchangeStorage.get_Items(exchangeStorage.count - 1);
            scriptableExchangeData.SetScriptEventByName(MessageStrings.StringTable.GetString(4270), MessageStrings.StringTable.GetString(4298) + timeOut + MessageStrings.StringTable.GetString(4392));
            scriptableExchangeData.SetScriptEventByName(MessageStrings.StringTable.GetString(6060), MessageStrings.StringTable.GetString(8760));
            if (!SendWithoutACK(exchangeStorage, 51, new byte[1] { 2 }, new byte[1] { 2 }, true))
            {
                return false;
            }
            // Re-fetched so the script event attaches to the SID 51 item, not the SID 49 one.
            scriptableExchangeData = (IScriptableExchangeData)exchangeStorage.get_Items(exchangeStorage.count - 1);
            scriptableExchangeData.SetScriptEventByName(MessageStrings.StringTable.GetString(4398), MessageStrings.StringTable.GetString(8794));
            return true;
        }

        /// <summary>
        /// Queues SID 52 (download request) with a three-byte address, a zero byte and a three-byte
        /// length, expecting {254}. It then queues SID 54 chunks of at most blockLen bytes and a
        /// closing SID 55. Example: start 2684354560, end 2684387327 gives len 32768; with blockLen
        /// 240 that is 136 chunks of 240 bytes (32640) plus one of 128.
        /// </summary>
        private bool WriteMemory(IExchangeStorage exchangeStorage, uint addrStart, uint addrEnd, byte[] data, uint startAddrData, uint blockLen)
        {
            uint len = addrEnd - addrStart + 1;
            // The checked end is addrEnd + 1, so a region ending exactly at 2701131775 fails this
            // check.
            if (!CheckMemoryZone(addrStart, addrStart + len))
            {
                return false;
            }
            // blockLen must be 1..254; 0 would loop forever and larger values are rejected.
            if (blockLen == 0 || blockLen > 254)
            {
                return false;
            }
            byte[] request = new byte[7] { GetByte(addrStart, 2), GetByte(addrStart, 1), GetByte(addrStart, 0), 0, GetByte(len, 2), GetByte(len, 1), GetByte(len, 0) };
            if (!SendWithoutACK(exchangeStorage, 52, request, new byte[1] { 254 }, false))
            {
                return false;
            }
            int offset = 0;
            while (offset < len)
            {
                uint chunkLen = len - (uint)offset;
                if (blockLen < chunkLen)
                {
                    chunkLen = blockLen;
                }
                byte[] chunk = new byte[chunkLen];
                // Reads data[startAddrData + offset ...]; if data is null or too short, Array.Copy
                // throws instead of returning false.
                Array.Copy(data, offset + startAddrData, chunk, 0, chunkLen);
                // An empty expected-response array still makes SidPackWithResult set a Response
                // packet; only null omits it.
                if (!SendWithoutACK(exchangeStorage, 54, chunk, new byte[0], false))
                {
                    return false;
                }
                offset += (int)chunkLen;
            }
            if (!SendWithoutACK(exchangeStorage, 55, new byte[0], new byte[0], false))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Queues SID 17 with {1}, expecting {1}, then SID 130 with no expected response, since
        /// null skips the Response packet.
        /// </summary>
        private bool ResetEcu(IExchangeStorage exchangeStorage)
        {
            if (!SendWithoutACK(exchangeStorage, 17, new byte[1] { 1 }, new byte[1] { 1 }, false))
            {
                return false;
            }
            if (!SendWithoutACK(exchangeStorage, 130, new byte[0], null, false))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Always returns true, so callers' checks on it never fail; scriptable wraps the item so
        /// script events can later be attached to it.
        /// </summary>
        private bool SendWithoutACK(IExchangeStorage exchangeStorage, byte SID, byte[] data, byte[] validResult, bool scriptable)
        {
            if (scriptable)
            {
                IScriptableExchangeData scriptableExchangeData = new CoScriptableExchangeDataClass();
                scriptableExchangeData.exchangeData = SidPackWithResult(SID, data, validResult);
                exchangeStorage.AddItem((IExchangeData)scriptableExchangeData);
            }
            else
            {
                exchangeStorage.AddItem(SidPackWithResult(SID, data, validResult));
            }
            return true;
        }

        /// <summary>
        /// A null dataToSend leaves Request unset, and a null dataValidResult leaves Response
        /// unset; empty arrays still produce packets. The response is built from the request
        /// packet, so it carries the same SID context.
        /// </summary>
        private IExchangeData SidPackWithResult(byte SID, byte[] dataToSend, byte[] dataValidResult)
        {
            CoExchangeData coExchangeData = new CoExchangeDataClass();
            CoKWP2000Packet coKWP2000Packet = new CoKWP2000PacketClass();
            coKWP2000Packet.KWP2000Type = default(KWP2000Packet_PacketType);
            coKWP2000Packet.SID = SID;
            if (dataToSend != null)
            {
                coKWP2000Packet.data = dataToSend;
                coExchangeData.Request = (IPacket)coKWP2000Packet;
            }
            if (dataValidResult != null)
            {
                CoKWP2000Packet coKWP2000Packet2 = (CoKWP2000Packet)coKWP2000Packet.CreateEmptyPositiveResponse();
                coKWP2000Packet2.data = dataValidResult;
                coExchangeData.Response = (IPacket)coKWP2000Packet2;
            }
            return coExchangeData;
        }

        private bool CheckMemoryZone(uint addrStart, uint addrEnd)
        {
            // Rejects reversed ranges and any bound outside 2684354560..2701131775, logging a
            // table message before returning false.
            if (addrStart > addrEnd || addrStart < 2684354560u || addrEnd < 2684354560u || addrStart > 2701131775u || addrEnd > 2701131775u)
            {
                Trace.WriteLine(MessageStrings.StringTable.GetString(4502));
                return false;
            }
            return true;
        }
    }
}
