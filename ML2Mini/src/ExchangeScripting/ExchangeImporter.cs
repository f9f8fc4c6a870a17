using CarExchangeStorageLib;

namespace ExchangeScripting
{
    /// <summary>
    /// Turns the script lines of a unit's sequence into storage items.
    /// </summary>
    class ExchangeImporter
    {
        private const string ScriptEvent = "OnExecute";

        /// <summary>
        /// Adds one scriptable item carrying the line; an empty line is refused.
        /// </summary>
        public bool TryRegisterExchange(IExchangeStorage storage, string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return false;
            }
            IScriptableExchangeData item = new CoScriptableExchangeDataClass();
            item.SetScriptEventByName(ScriptEvent, line);
            storage.AddItem((IExchangeData)item);
            return true;
        }
    }
}
