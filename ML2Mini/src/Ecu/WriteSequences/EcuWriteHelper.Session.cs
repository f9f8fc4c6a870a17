using CarExchangeStorageLib;

namespace Ecu.WriteSequences
{
    partial class EcuWriteHelper
    {
        /// <summary>
        /// Closes a written region: the check routine (SID 49, routine 1) over the region with the
        /// CRC-32 of the image bytes written, then its result request (SID 51), which waits up to
        /// timeOut for the unit to finish.
        /// </summary>
        private bool FinishWriteSession(IExchangeStorage exchangeStorage, uint addrStart, uint addrEnd, byte[] data, uint startAddrData, bool opcodeWriteMask, double timeOut)
        {
            if (!CheckMemoryZone(addrStart, addrEnd))
            {
                return false;
            }
            uint crc = EcuProtocol.VINCheckECUHelper.ComputeCrc32(data, startAddrData, addrEnd - addrStart + 1);
            if (!SendWithoutACK(exchangeStorage, 49, new byte[11] { 1, GetByte(addrStart, 2), GetByte(addrStart, 1), GetByte(addrStart, 0), GetByte(addrEnd, 2), GetByte(addrEnd, 1), GetByte(addrEnd, 0), GetByte(crc, 3), GetByte(crc, 2), GetByte(crc, 1), GetByte(crc, 0) }, new byte[1] { 1 }, false))
            {
                return false;
            }
            if (!SendWithoutACK(exchangeStorage, 51, new byte[1] { 1 }, new byte[1] { 1 }, true))
            {
                return false;
            }
            IScriptableExchangeData scriptableExchangeData = (IScriptableExchangeData)exchangeStorage.get_Items(exchangeStorage.count - 1);
            scriptableExchangeData.SetScriptEventByName(MessageStrings.StringTable.GetString(4270), MessageStrings.StringTable.GetString(4298) + timeOut + MessageStrings.StringTable.GetString(4392));
            return true;
        }
    }
}
