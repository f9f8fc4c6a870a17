using ML2Mini;

namespace gStR1esfccpp3WUtmi
{
    /// <summary>
    /// ME17.9.71: no file describes its protocol, so it offers no function.
    /// </summary>
    internal class EcuDataHandler : ECUHelper
    {
        public EcuDataHandler(ECUType type) : base(type)
        {
        }

        public override ECUFunctions[] ecuFunctions => new ECUFunctions[0];

        public override string GetProtocolData()
        {
            return null;
        }
    }
}
