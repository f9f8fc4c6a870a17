using ML2Mini;

namespace DelphiEcus
{
    /// <summary>
    /// The Delphi units: no file describes their protocol, so they offer no function.
    /// </summary>
    internal class DelphiEcu : ECUHelper
    {
        public DelphiEcu(ECUType type) : base(type)
        {
        }

        public override ECUFunctions[] ecuFunctions => new ECUFunctions[0];

        public override string GetProtocolData()
        {
            return null;
        }
    }
}
