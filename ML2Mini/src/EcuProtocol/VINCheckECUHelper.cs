/*
 * Builds the queued write sequence for one ECU type: GenerateWriteSequence appends a fresh
 * exchange storage, queues an erase of 0x000000–0x0CFFFF, then a download and a CRC-32 memory
 * check for 0x000000–0x007FFF and for 0x018000–0x0CFFFF, leaving out 0x008000–0x017FFF. Every
 * request goes through the one shared exchangeSession into that storage, and some queued requests
 * get script events attached right after they are added. Each helper returns false at its first
 * failing step, so the storage may be left partly filled. TRACE is defined so the Trace output in
 * the range check is compiled in.
 */
#define TRACE

using System;
using System.Collections.Generic;
using System.Windows.Forms;

using CarAPILib;
using ScriptAPILib;
using ML2Mini;

namespace EcuProtocol
{
    internal class VINCheckECUHelper : ECUHelper
    {
        /// <summary>
        /// One session per helper instance; every helper method below queues its requests through
        /// it.
        /// </summary>
        private TransportHost.ExchangeSession exchangeSession = new TransportHost.ExchangeSession();

        public VINCheckECUHelper(ECUType type) : base(type)
        {
        }

        public override ECUFunctions[] ecuFunctions
        {
            [System.Runtime.CompilerServices.
                MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.
                NoInlining)]
            get
            {
                // Only writing is offered for this ECU type.
                return new ECUFunctions[] { ECUFunctions.Write };
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override string GetProtocolData()
        {
            return ML2Mini.Properties.Resources.ML2ProtocolData;
        }

        #region generateWriteSequence
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override bool GenerateWriteSequence(ref
            List<CarExchangeStorageLib.IExchangeStorage> ExchangeStorages,
            byte[] RawData, object FileName)
        {
            // Every call adds a new storage, so repeated calls leave one storage per sequence in
            // the caller's list.
            CarExchangeStorageLib.IExchangeStorage tmpStorage = null;

            // A null list yields false with nothing queued.
            if (ExchangeStorages != null)
            {
                ExchangeStorages.Add(new CarExchangeStorageLib.CoExchangeStorageClass());

                // All exchanges queue into the storage just added.
                tmpStorage = ExchangeStorages[ExchangeStorages.Count - 1];

                // stdRangeHelper checks only the two endpoints, so the erase span
                // 0x000000–0x0CFFFF passes even though it covers the gap; 15000 is placed into the
                // timeout script text.
                if (!eraseMemoryHelper(tmpStorage, 0x000000, 0x0CFFFF, 15000))
                    return false;

                // RawData is indexed by absolute address here because vOffset equals vStart; 0xF0
                // gives 240-byte TransferData blocks.
                if (!singleStepHelper(
                    tmpStorage,
                    0x000000, 0x007FFF, RawData,
                    0x000000, 0xF0))
                    return false;

                // Each check follows its download so the CRC covers the same bytes just sent.
                if (!checkMemoryHelper(tmpStorage, 0x000000, 0x007FFF, RawData, 0x000000))
                    return false;

                if (!singleStepHelper(
                    tmpStorage,
                    0x018000, 0x0CFFFF, RawData,
                    0x018000, 0xF0))
                    return false;

                if (!checkMemoryHelper(tmpStorage, 0x018000, 0x0CFFFF, RawData, 0x018000))
                    return false;

                return true;
            }

            return false;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool eraseMemoryHelper(
            CarExchangeStorageLib.IExchangeStorage ExchangeStorage,
            uint vStart,
            uint vEnd,
            double TimeOut)
        {
            CarExchangeStorageLib.IScriptableExchangeData tmpData;

            if (!stdRangeHelper(vStart, vEnd))
                return false;

            // RoutineControl - erase memory
            if (!exchangeSession.ProtocolIniWrite(ExchangeStorage, 0x31, new byte[] {
                0x02, GetByte(vStart, 2), GetByte(vStart, 1), GetByte(vStart, 0),
                GetByte(vEnd, 2), GetByte(vEnd, 1), GetByte(vEnd, 0)
            }, new byte[] { 0x02 }, true))
                return false;

            // get_Items(count - 1) picks the request just queued, so the script event must be set
            // right after ProtocolIniWrite and before any other item is added.
            tmpData = (CarExchangeStorageLib.IScriptableExchangeData)ExchangeStorage.get_Items(ExchangeStorage.count - 1);
            tmpData.SetScriptEventByName(
                MessageStrings.StringTable.GetString(4270),
                MessageStrings.StringTable.GetString(4298) + TimeOut + MessageStrings.StringTable.GetString(4392));

            // The 0x33 request carries the same routine byte 0x02 as the erase request.
            if (!exchangeSession.ProtocolIniWrite(ExchangeStorage, 0x33, new byte[] { 0x02 }, new byte[] { 0x02 }, true))
                return false;

            tmpData = (CarExchangeStorageLib.IScriptableExchangeData)ExchangeStorage.get_Items(ExchangeStorage.count - 1);
            tmpData.SetScriptEventByName(
                MessageStrings.StringTable.GetString(4398),
                MessageStrings.StringTable.GetString(4426));

            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool singleStepHelper(
            CarExchangeStorageLib.IExchangeStorage ExchangeStorage,
            uint vStart,
            uint vEnd,
            byte[] RawData, uint vOffset,
            uint BlockLength)
        {
            // Inclusive length, sent as three bytes after the three address bytes and a 0x00;
            // 0x000000–0x007FFF gives 0x8000 = 32768.
            uint length = vEnd - vStart + 1;
            uint tmpPageLength = 0;
            int pageOffset = 0;
            byte[] tmpPage;

            if (!stdRangeHelper(vStart, vEnd))
                return false;

            // Block size must be 1–0xFE; zero would never advance pageOffset and the loop would
            // not end.
            if (BlockLength == 0 || BlockLength > 0xFE)
                return false;

            // RequestDownload
            if (!exchangeSession.ProtocolIniWrite(ExchangeStorage, 0x34, new byte[] {
                GetByte(vStart, 2), GetByte(vStart, 1), GetByte(vStart, 0),
                0x00,
                GetByte(length, 2), GetByte(length, 1), GetByte(length, 0)
            }, new byte[] { 0xFE }, false))
                return false;

            // With 32768 bytes and BlockLength 240 this sends 136 full blocks and a last one of
            // 128 bytes, 137 requests in all; the upper region of 0xB8000 bytes takes 3140 full
            // blocks plus one of 64.
            while (pageOffset < length)
            {
                tmpPageLength = (uint)(length - pageOffset);

                if (tmpPageLength > BlockLength)
                    tmpPageLength = BlockLength;

                tmpPage = new byte[tmpPageLength];
                // Source index is pageOffset + vOffset, so RawData must reach vOffset + length or
                // Array.Copy throws.
                Array.Copy(
                    RawData, pageOffset + vOffset,
                    tmpPage, 0, tmpPageLength);

                // TransferData
                if (!exchangeSession.ProtocolIniWrite(ExchangeStorage, 0x36, tmpPage, new byte[0], false))
                    return false;

                pageOffset += (int)tmpPageLength;
            }

            // RequestTransferExit
            if (!exchangeSession.ProtocolIniWrite(ExchangeStorage, 0x37, new byte[0], new byte[0], false))
                return false;

            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool checkMemoryHelper(
            CarExchangeStorageLib.IExchangeStorage ExchangeStorage,
            uint vStart,
            uint vEnd,
            byte[] RawData, uint vOffset)
        {
            CarExchangeStorageLib.IScriptableExchangeData tmpData;

            if (!stdRangeHelper(vStart, vEnd))
                return false;

            // CRC covers RawData from vOffset for the range length and is sent as four bytes in
            // GetByte order 3, 2, 1, 0 after the end address.
            uint CRC = ComputeCrc32(RawData, vOffset, vEnd - vStart + 1);

            // RoutineControl - check memory
            if (!exchangeSession.ProtocolIniWrite(ExchangeStorage, 0x31, new byte[] {
                0x01, GetByte(vStart, 2), GetByte(vStart, 1),
                GetByte(vStart, 0),
                GetByte(vEnd, 2), GetByte(vEnd, 1), GetByte(vEnd, 0),
                GetByte(CRC, 3), GetByte(CRC, 2), GetByte(CRC, 1), GetByte(CRC, 0)
            }, new byte[] { 0x01 }, false))
                return false;

            // The result request reuses routine byte 0x01 and gets the same script event as the
            // erase result.
            if (!exchangeSession.ProtocolIniWrite(ExchangeStorage, 0x33, new byte[] { 0x01 }, new byte[] { 0x01 }, true))
                return false;

            tmpData = (CarExchangeStorageLib.IScriptableExchangeData)ExchangeStorage.get_Items(ExchangeStorage.count - 1);
            tmpData.SetScriptEventByName(
                MessageStrings.StringTable.GetString(4398),
                MessageStrings.StringTable.GetString(4426));

            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool stdRangeHelper(uint vStart, uint vEnd)
        {
            // Rejects reversed ranges, ends past 0x0CFFFF and either endpoint inside
            // 0x008000–0x017FFF; a range whose ends both lie outside the gap but which spans it is
            // accepted.
            if (vStart > vEnd || vEnd > 0x0CFFFF ||
                (vStart >= 0x008000 && vStart < 0x018000) ||
                (vEnd >= 0x008000 && vEnd < 0x018000))
            {
                // Only compiled because TRACE is defined at the top of this file.
                System.Diagnostics.Trace.WriteLine(MessageStrings.StringTable.GetString(4502));
                return false;
            }

            return true;
        }

        #endregion

        #region CRC32
        /// <summary>
        /// Reflected CRC-32 with polynomial 0xEDB88320, initial value 0xFFFFFFFF and final
        /// inversion; the ASCII bytes "123456789" give 0xCBF43926. chk must be a byte array.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static uint ComputeCrc32(object chk, uint offset, uint size)
        {
            byte[] data = (byte[])chk;

            // Size 0 passes this check and returns ~0xFFFFFFFF, which is 0.
            if (data.Length < offset + size)
                throw new Exception("Size out of range");

            uint chkSum = 0;

            unchecked
            {
                // The table is rebuilt on every call: entry j is j shifted right eight times,
                // xoring in the polynomial whenever the bit shifted out was 1.
                uint[] table = new uint[256];
                uint i, j = 0;
                uint value = 0;

                while (j < 256)
                {
                    i = 8;
                    value = j;
                    while (i > 0)
                    {
                        if (1 == (value & 1))
                        {
                            value = (value >> 1) ^ 0xEDB88320;
                        }
                        else
                        {
                            value >>= 1;
                        }
                        i--;
                    }
                    table[j] = value;
                    j++;
                }

                chkSum = 0xffffffff;
                for (i = 0; i < size; i++)
                {
                    // The index is the input byte xored with the low byte of the running value,
                    // and the rest of that value moves down eight bits.
                    chkSum = table[data[offset + i] ^ (chkSum & 0xff)] ^ (chkSum >> 0x8);
                }
            }

            return ~chkSum;
        }
        #endregion
    }
}
