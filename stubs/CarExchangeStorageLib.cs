// Stand-in for the exchange storage library: real containers for the requests, expected responses
// and script events queued for a unit, with their XML form. Only the members the flasher calls.
using System;
using System.Collections.Generic;
using System.Xml;

namespace CarExchangeStorageLib
{
    public enum Packet_PacketType
    {
        PACKET_TYPE_NONE,
        PACKET_TYPE_KWP2000
    }

    public enum KWP2000Packet_PacketType
    {
        KWP2000_REQUEST,
        KWP2000_POSITIVE_RESPONSE
    }

    public interface IXMLDOMNode
    {
        string xml { get; }
    }

    public interface IPacket
    {
    }

    public interface CoKWP2000Packet : IPacket
    {
        KWP2000Packet_PacketType KWP2000Type { get; set; }
        byte SID { get; set; }
        byte[] data { get; set; }
        byte[] mask { get; set; }
        object CreateEmptyPositiveResponse();
    }

    public class CoKWP2000PacketClass : CoKWP2000Packet
    {
        public KWP2000Packet_PacketType KWP2000Type { get; set; }
        public byte SID { get; set; }
        public byte[] data { get; set; }
        public byte[] mask { get; set; }

        /// <summary>
        /// A KWP2000 positive response carries the request's SID plus 0x40.
        /// </summary>
        public object CreateEmptyPositiveResponse()
        {
            return new CoKWP2000PacketClass { KWP2000Type = KWP2000Packet_PacketType.KWP2000_POSITIVE_RESPONSE, SID = (byte)(SID + 0x40), data = new byte[0] };
        }
    }

    public interface IExchangeData
    {
        IPacket Request { get; set; }
        IPacket Response { get; set; }
        Packet_PacketType Type { get; }
    }

    public interface CoExchangeData : IExchangeData
    {
    }

    public class CoExchangeDataClass : CoExchangeData
    {
        public IPacket Request { get; set; }
        public IPacket Response { get; set; }
        public Packet_PacketType Type => Request is CoKWP2000Packet ? Packet_PacketType.PACKET_TYPE_KWP2000 : Packet_PacketType.PACKET_TYPE_NONE;
    }

    public interface IScriptableExchangeData
    {
        IExchangeData exchangeData { get; set; }
        void SetScriptEventByName(string eventName, string script);
    }

    /// <summary>
    /// An exchange with scripts run on its events; a later script for the same event replaces the
    /// earlier one.
    /// </summary>
    public class CoScriptableExchangeDataClass : IScriptableExchangeData, IExchangeData
    {
        public readonly Dictionary<string, string> ScriptEvents = new Dictionary<string, string>();

        public IExchangeData exchangeData { get; set; }

        public IPacket Request
        {
            get { return exchangeData?.Request; }
            set { exchangeData.Request = value; }
        }

        public IPacket Response
        {
            get { return exchangeData?.Response; }
            set { exchangeData.Response = value; }
        }

        public Packet_PacketType Type => exchangeData == null ? Packet_PacketType.PACKET_TYPE_NONE : exchangeData.Type;

        public void SetScriptEventByName(string eventName, string script)
        {
            ScriptEvents[eventName] = script;
        }
    }

    public interface IExchangeStorage
    {
        uint count { get; }
        object get_Items(uint index);
        void AddItem(IExchangeData item);
        object GetXML();
        object ExportToXML();
    }

    /// <summary>
    /// Keeps its items in the order they were added.
    /// </summary>
    public class CoExchangeStorageClass : IExchangeStorage, CarAPILib.IExchangeStorage
    {
        private readonly List<IExchangeData> items = new List<IExchangeData>();

        public uint count => (uint)items.Count;

        public object get_Items(uint index)
        {
            return items[(int)index];
        }

        public void AddItem(IExchangeData item)
        {
            items.Add(item);
        }

        /// <summary>
        /// One Item element an item: its request and response with SID and data in hex, and its
        /// script events.
        /// </summary>
        public object GetXML()
        {
            XmlDocument document = new XmlDocument();
            XmlElement root = document.CreateElement("ExchangeStorage");
            foreach (IExchangeData item in items)
            {
                XmlElement element = (XmlElement)root.AppendChild(document.CreateElement("Item"));
                AddPacket(element, "Request", item.Request);
                AddPacket(element, "Response", item.Response);
                if (item is CoScriptableExchangeDataClass scriptable)
                {
                    foreach (KeyValuePair<string, string> scriptEvent in scriptable.ScriptEvents)
                    {
                        XmlElement script = (XmlElement)element.AppendChild(document.CreateElement("Script"));
                        script.SetAttribute("Event", scriptEvent.Key);
                        script.InnerText = scriptEvent.Value;
                    }
                }
            }
            return new MSXML2.XMLDOMNode(document.AppendChild(root));
        }

        public object ExportToXML()
        {
            return GetXML();
        }

        private static void AddPacket(XmlElement parent, string name, IPacket packet)
        {
            if (packet is CoKWP2000Packet kwp)
            {
                XmlElement element = (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(name));
                element.SetAttribute("SID", kwp.SID.ToString("X2"));
                element.SetAttribute("Data", BitConverter.ToString(kwp.data ?? new byte[0]).Replace("-", " "));
                if (kwp.mask != null)
                    element.SetAttribute("Mask", BitConverter.ToString(kwp.mask).Replace("-", " "));
            }
        }
    }
}
