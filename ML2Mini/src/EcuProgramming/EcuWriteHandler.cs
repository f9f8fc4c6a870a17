/*
 * Builds the command sequence that flashes a full image into an M7_9_8 ECU. GenerateWriteSequence
 * checks the ECU type and then hands off to WriteFlash. WriteFlash checks the image size and scans
 * the lowest region of the image. It then adds one new storage to the caller's list and queues
 * erase and write commands into it for fixed address blocks, ending with a reset. EraseBlock and
 * WriteBlock turn each address range into a block id through GetBlockId and queue commands through
 * SendCommand on the shared session. The static helpers below cast their object arguments back to
 * their real types.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;
using CarExchangeStorageLib;

namespace EcuProgramming
{
    class EcuWriteHandler : ML2Mini.ECUHelper
    {
        /// <summary>
        /// One session is shared by every SendCommand call in this handler. It is held as object
        /// and cast back to TransportHost.ExchangeSession on each send.
        /// </summary>
        private object transport = new TransportHost.ExchangeSession();

        public EcuWriteHandler(ECUType type) : base(type)
        {
        }

        /// <summary>
        /// Reports Write as the only function this handler offers.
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
            // Casts the embedded resource to string, so a resource of another type throws
            // InvalidCastException.
            return (string)LoadProtocolResource();
        }

        public override bool GenerateWriteSequence(ref List<IExchangeStorage> storages, byte[] data, object inputFileName)
        {
            // Any ECU type other than M7_9_8 is rejected before anything is added to storages.
            if (ecuType != ECUType.M7_9_8)
            {
                return false;
            }
            if (storages == null)
            {
                return false;
            }
            return WriteFlash(ref storages, data);
        }

        private bool WriteFlash(ref List<IExchangeStorage> storages, byte[] data)
        {
            if (storages == null)
            {
                return false;
            }
            // The image must be exactly 851968 bytes, one past the last address of the highest
            // block (786432 to 851967). This keeps every offset used below in range; any other
            // size shows an error box and returns false.
            if (data.Length != 851968)
            {
                ShowMessage(MessageStrings.StringTable.GetString(4044), MessageStrings.StringTable.GetString(4172));
                return false;
            }
            bool hasBootData = false;
            // Scans bytes 0 through 32766. The first byte other than 255 marks the lowest region
            // as holding data.
            for (int index = 0; index < 32767; index++)
            {
                if (data[index] != 255)
                {
                    hasBootData = true;
                    break;
                }
            }
            // Stays false when the scan finds only 255 bytes, so only the 655360 to 786431 block
            // is rewritten. It becomes true only when the Yes/No prompt is answered with anything
            // but Yes.
            bool fullWrite = false;
            if (hasBootData)
            {
                if (ShowConfirmMessage(MessageStrings.StringTable.GetString(4188), MessageStrings.StringTable.GetString(4246), MessageBoxButtons.YesNo) != DialogResult.Yes)
                {
                    fullWrite = true;
                }
            }
            // The commands go into the storage appended here.
            storages.Add(new CoExchangeStorageClass());
            // All commands go into this last storage. If a later step fails, the method returns
            // false, but this storage stays in the list with any commands already queued.
            IExchangeStorage storage = storages[storages.Count - 1];
            if (fullWrite)
            {
                // Full write order is block 98304 to 655359, then 786432 to 851967, then the
                // common block, then 0 to 32767 last. Addresses 32768 to 98303 are never erased or
                // written.
                if (!EraseBlock(storage, 98304u, 655359u, 10000d))
                {
                    return false;
                }
                if (!WriteBlock(storage, 98304u, 655359u, data, 98304u, 254u))
                {
                    return false;
                }
                if (!EraseBlock(storage, 786432u, 851967u, 10000d))
                {
                    return false;
                }
                if (!WriteBlock(storage, 786432u, 851967u, data, 786432u, 254u))
                {
                    return false;
                }
            }
            // This block is erased and written on every call that gets past the size check.
            if (!EraseBlock(storage, 655360u, 786431u, 10000d))
            {
                return false;
            }
            if (!WriteBlock(storage, 655360u, 786431u, data, 655360u, 254u))
            {
                return false;
            }
            if (fullWrite)
            {
                if (!EraseBlock(storage, 0u, 32767u, 10000d))
                {
                    return false;
                }
                if (!WriteBlock(storage, 0u, 32767u, data, 0u, 254u))
                {
                    return false;
                }
            }
            // The reset is queued last, and the result depends only on whether it was queued.
            if (ResetEcu(storage))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Queues command 49 with the block id as two bytes, GetByte positions 1 then 0, and
        /// expects a reply of the position-1 byte alone, with slowResponse set. A range that
        /// GetBlockId does not know queues nothing.
        /// </summary>
        private bool EraseBlock(IExchangeStorage storage, uint start, uint end, double timeout)
        {
            ushort blockId = 0;
            if (!GetBlockId(start, end, ref blockId))
            {
                return false;
            }
            byte[] request = new byte[] { GetByte(blockId, 1), GetByte(blockId, 0) };
            if (SendCommand(transport, storage, 49, request, new byte[] { GetByte(blockId, 1) }, true))
            {
                // The command just queued is the last item in the storage. A script event is
                // attached to it whose text places the timeout, for example 10000, between two
                // string-table entries.
                IScriptableExchangeData script = (IScriptableExchangeData)GetItem(storage, GetItemCount(storage) - 1u);
                SetScriptEvent(script, MessageStrings.StringTable.GetString(4270), ConcatStrings(MessageStrings.StringTable.GetString(4298), timeout, MessageStrings.StringTable.GetString(4392)));
                return true;
            }
            return false;
        }

        private bool WriteBlock(IExchangeStorage storage, uint start, uint end, byte[] data, uint offset, uint maxChunk)
        {
            // The range is inclusive: 655360 to 786431 gives 131072 bytes.
            uint length = end - start + 1u;
            ushort blockId = 0;
            if (!GetBlockId(start, end, ref blockId))
            {
                return false;
            }
            // maxChunk must be 1 to 254. A value of 0 would make the loop below never advance.
            if (254u < maxChunk)
            {
                return false;
            }
            if (maxChunk == 0u)
            {
                return false;
            }
            // Bytes 0 to 2 hold start and bytes 4 to 6 hold length, each taken from GetByte
            // positions 2, 1, 0. Byte 3 stays zero.
            byte[] request = new byte[7];
            request[0] = GetByte(start, 2);
            request[1] = GetByte(start, 1);
            request[2] = GetByte(start, 0);
            request[4] = GetByte(length, 2);
            request[5] = GetByte(length, 1);
            request[6] = GetByte(length, 0);
            // Command 52 opens the transfer and expects the single-byte reply 254.
            if (!SendCommand(transport, storage, 52, request, new byte[] { 254 }, false))
            {
                return false;
            }
            int position = 0;
            // Sends the data in chunks of at most maxChunk with command 54. The source index is
            // position plus offset, and callers pass offset equal to start, so the image is read
            // by absolute address. For 131072 bytes at 254 per chunk this gives 516 full chunks
            // plus one chunk of 8.
            while (position < length)
            {
                uint chunkSize = (uint)(length - position);
                if (maxChunk < chunkSize)
                {
                    chunkSize = maxChunk;
                }
                byte[] chunk = new byte[chunkSize];
                CopyArray(data, position + offset, chunk, 0L, chunkSize);
                if (!SendCommand(transport, storage, 54, chunk, new byte[0], false))
                {
                    return false;
                }
                position += (int)chunkSize;
            }
            // Command 55 closes the transfer after the last chunk.
            if (SendCommand(transport, storage, 55, new byte[0], new byte[0], false))
            {
                return true;
            }
            return false;
        }

        private bool ResetEcu(IExchangeStorage storage)
        {
            // Queues command 17 with the single data byte 1 and no expected reply bytes.
            if (!SendCommand(transport, storage, 17, new byte[] { 1 }, new byte[0], false))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only these four exact ranges are known. Any other pair returns false and leaves blockId
        /// unchanged, which makes EraseBlock and WriteBlock fail before queuing anything.
        /// </summary>
        private bool GetBlockId(uint start, uint end, ref ushort blockId)
        {
            if (start == 0u && end == 32767u)
            {
                blockId = 0;
                return true;
            }
            if (start == 98304u && end == 655359u)
            {
                blockId = 1;
                return true;
            }
            if (start == 786432u && end == 851967u)
            {
                blockId = 2;
                return true;
            }
            if (start == 655360u && end == 786431u)
            {
                blockId = 256;
                return true;
            }
            return false;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void ResetDriverState()
        {
            // Delegates to the application bootstrap's Initialize.
            Bootstrap.AppBootstrap.Initialize();
        }

        /// <summary>
        /// Casts both arguments and raises the helper's error event through FireOnError. Arguments
        /// of the wrong type throw InvalidCastException.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void RaiseErrorEvent(object helper, object args)
        {
            ((ML2Mini.ECUHelper)helper).FireOnError((ML2Mini.ErrorEventArgs)args);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool AlwaysTrue()
        {
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool AlwaysFalse()
        {
            return false;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static object LoadProtocolResource()
        {
            // Returns the resource as object; GetProtocolData does the cast to string.
            return ML2Mini.Properties.Resources.klMBh7Vkd();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static DialogResult ShowMessage(object text, object caption)
        {
            return MessageBox.Show((string)text, (string)caption);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static DialogResult ShowConfirmMessage(object text, object caption, MessageBoxButtons buttons)
        {
            return MessageBox.Show((string)text, (string)caption, buttons);
        }

        /// <summary>
        /// Forwards one command to the session's ProtocolIniWrite with the storage, command byte,
        /// request bytes, expected reply and slow-response flag. Its bool result is what every
        /// caller checks before going on.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool SendCommand(object transport, object storage, byte command, object request, object expectedResponse, bool slowResponse)
        {
            return ((TransportHost.ExchangeSession)transport).ProtocolIniWrite((IExchangeStorage)storage, command, (byte[])request, (byte[])expectedResponse, slowResponse);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static uint GetItemCount(object storage)
        {
            // Item count of the storage, used by EraseBlock to find the item it just queued.
            return ((IExchangeStorage)storage).count;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static object GetItem(object storage, uint index)
        {
            return ((IExchangeStorage)storage).get_Items(index);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static object ConcatStrings(object first, object second, object third)
        {
            // Each argument is turned into text by ToString, so the double timeout is formatted
            // with the current culture.
            return string.Concat(first, second, third);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void SetScriptEvent(object script, object eventName, object eventScript)
        {
            ((CarExchangeStorageLib.IScriptableExchangeData)script).SetScriptEventByName((string)eventName, (string)eventScript);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void CopyArray(object source, long sourceIndex, object destination, long destinationIndex, long length)
        {
            // Array.Copy takes long indices, so WriteBlock's int-plus-uint source index, which C#
            // widens to long, passes without narrowing. A range past the end of either array
            // throws.
            Array.Copy((Array)source, sourceIndex, (Array)destination, destinationIndex, length);
        }
    }
}
