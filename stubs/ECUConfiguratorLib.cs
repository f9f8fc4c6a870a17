// Stand-in for the protocol configurator: the loaded protocol's parameter tree, as the flasher
// casts it, with empty lists, and the unit and tester ids of its KWP2000 and ISO 15765 settings.
// Only the members the flasher calls.
namespace ECUConfiguratorLib
{
    public delegate void _IResponseParameterEvents_OnChangeValueEventHandler(object value);

    public interface IKWP2000
    {
        byte ecuID { get; }
        byte TesterID { get; }
    }

    public interface IISO15765
    {
        ushort ecuID { get; }
        ushort TesterID { get; }
    }

    public interface IProtocol
    {
        object Parameters { get; }
        object Script { get; }
    }

    public interface IScript
    {
        object ScriptHost { get; }
    }

    public interface IParameters
    {
        object GroupsList { get; }
    }

    public interface IExchangeGroupsList
    {
        object GetGroupByName(string name);
    }

    public interface IExchangeGroup
    {
        object UnitsList { get; }
    }

    public interface IExchangeUnitsList
    {
        uint count { get; }
        object get_Items(uint index);
    }

    public interface IExchangeUnit
    {
        uint count { get; }
        object get_Items(uint index);
    }

    public interface IResponseParameter
    {
        int tag { get; set; }
        bool Listened { get; }
        object Abbreviation { get; }
        void AddListener(object listener);
        void RemoveListener(object listener);
    }

    public interface _IResponseParameterEvents_Event
    {
        event _IResponseParameterEvents_OnChangeValueEventHandler OnChangeValue;
    }

    public interface CoResponseParameter : IResponseParameter, _IResponseParameterEvents_Event
    {
    }

    /// <summary>
    /// A protocol whose tree has no groups and no script, on the usual KWP2000 ids (unit 0x10,
    /// tester 0xF1) and ISO 15765 ids (0x7E0, 0x7E8).
    /// </summary>
    public class Protocol : IProtocol, IParameters, IExchangeGroupsList, IKWP2000, IISO15765
    {
        public readonly string Text;

        public Protocol(string text)
        {
            Text = text;
        }

        public object Parameters => this;
        public object Script => null;
        public object GroupsList => this;

        public object GetGroupByName(string name)
        {
            return null;
        }

        byte IKWP2000.ecuID => 0x10;
        byte IKWP2000.TesterID => 0xF1;
        ushort IISO15765.ecuID => 0x7E0;
        ushort IISO15765.TesterID => 0x7E8;
    }
}
