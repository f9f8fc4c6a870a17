using CarExchangeStorageLib;

namespace TransportHost
{
    /// <summary>
    /// Queues one KWP2000 request into a storage, with the positive response it must get.
    /// </summary>
    internal class ExchangeSession
    {
        /// <summary>
        /// A null expected response leaves the item without one; a scriptable item can carry
        /// script events. Nothing is sent here, so it always returns true.
        /// </summary>
        public bool ProtocolIniWrite(IExchangeStorage storage, byte sid, byte[] data, byte[] expected, bool scriptable)
        {
            return ProtocolIniWrite(storage, sid, data, expected, null, scriptable);
        }

        /// <summary>
        /// The mask marks the bytes of the expected response that are compared.
        /// </summary>
        public bool ProtocolIniWrite(IExchangeStorage storage, byte sid, byte[] data, byte[] expected, byte[] mask, bool scriptable)
        {
            IExchangeData exchangeData = new CoExchangeDataClass();
            CoKWP2000Packet request = new CoKWP2000PacketClass();
            request.SID = sid;
            request.data = data;
            exchangeData.Request = (IPacket)request;
            if (expected != null)
            {
                CoKWP2000Packet response = (CoKWP2000Packet)request.CreateEmptyPositiveResponse();
                response.data = expected;
                response.mask = mask;
                exchangeData.Response = (IPacket)response;
            }
            if (scriptable)
            {
                IScriptableExchangeData scriptableData = new CoScriptableExchangeDataClass();
                scriptableData.exchangeData = exchangeData;
                exchangeData = (IExchangeData)scriptableData;
            }
            storage.AddItem(exchangeData);
            return true;
        }
    }
}
