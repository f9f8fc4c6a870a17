/*
 * Builds read sequences for an ECU exchange. GenerateReadSequence resets and flags entries in a
 * shared ResourceRegistry, shows the registry's names in a check-list dialog and enables only the
 * ticked ones. It then calls AddReadSequence for two registry names, with block sizes 4096 and
 * 256. AddReadSequence turns the registry's segment table and entry records into text lines and
 * feeds them through the shared ExchangeImporter into one new exchange storage: an opening line,
 * one line per memory chunk, one per entry, then a closing line. The static members at the end
 * cast object arguments to their real types and forward them to a single library or framework
 * call.
 */
using System.Collections.Generic;
using CarExchangeStorageLib;
using EcuCommunication;
using ExchangeModel;
using ExchangeScripting;
using FileIndexModel;

namespace EcuProtocolScripts
{
    internal class ExchangeStorageProtocol : ML2Mini.ECUHelper
    {
        /// <summary>
        /// Every line registered by AddReadSequence goes through this one importer instance.
        /// </summary>
        private object importer = new ExchangeImporter();
        /// <summary>
        /// Created once per instance and never rebuilt, so a second GenerateReadSequence call
        /// starts from the registry state the first call left behind.
        /// </summary>
        private object registry = new ResourceRegistry();

        public ExchangeStorageProtocol(ML2Mini.ECUHelper.ECUType type) : base(type)
        {
        }

        public override ML2Mini.ECUHelper.ECUFunctions[] ecuFunctions
        {
            get
            {
                // The array has two slots but only the first is set, so the second keeps the
                // enum's zero value.
                ML2Mini.ECUHelper.ECUFunctions[] functions = new ML2Mini.ECUHelper.ECUFunctions[2];
                functions[0] = ML2Mini.ECUHelper.ECUFunctions.Write;
                return functions;
            }
        }

        public override string GetProtocolData()
        {
            // The cast throws InvalidCastException if the resource object is not a string.
            return (string)GetProtocolResource();
        }

        /// <summary>
        /// A null list returns false before the registry is touched. fileName is cast to string
        /// only when AddReadSequence is called.
        /// </summary>
        public override bool GenerateReadSequence(ref List<IExchangeStorage> storages, object fileName)
        {
            if (storages == null)
            {
                return false;
            }

            // Resets position 0 of the same setting for three keys. A fourth key is reset only
            // when the registry holds the name checked below.
            SetRangeValue(registry, MessageStrings.StringTable.GetString(64), MessageStrings.StringTable.GetString(104), 0u);
            SetRangeValue(registry, MessageStrings.StringTable.GetString(116), MessageStrings.StringTable.GetString(104), 0u);
            SetRangeValue(registry, MessageStrings.StringTable.GetString(4662), MessageStrings.StringTable.GetString(104), 0u);
            if (HasRegistry(registry, MessageStrings.StringTable.GetString(4730)))
            {
                SetRangeValue(registry, MessageStrings.StringTable.GetString(4748), MessageStrings.StringTable.GetString(104), 0u);
            }
            // Sets isHidden and isEnabled to true for every field. The single-name call after it
            // then sets isHidden true and isEnabled false for one key.
            SetFieldFlags(registry, true, true);
            SetFlagForName(registry, MessageStrings.StringTable.GetString(4662), true, false);

            bool hasDetails = false;
            uint[] values = null;
            // CollectNames fills hasDetails and values through its ref parameters. The dialog
            // below gets names and values side by side.
            string[] names = ((ResourceRegistry)registry).CollectNames(ref hasDetails, ref values);

            // Column widths always sum to 100: a single column of 100 by default, or 70 and 30
            // when the registry reports details.
            uint[] widths = new uint[1];
            widths[0] = 100u;
            if (hasDetails)
            {
                widths = new uint[2];
                widths[0] = 70u;
                widths[1] = 30u;
            }

            ScriptAPILib.CoScriptUtilities utilities = new ScriptAPILib.CoScriptUtilitiesClass();
            string selection = (string)ShowSelectionDialog(utilities, MessageStrings.StringTable.GetString(222), MessageStrings.StringTable.GetString(268), widths, names, values, true, MessageStrings.StringTable.GetString(348));
            // A null or empty selection means nothing was chosen. This counts as success, and
            // storages is left unchanged.
            if (IsEmptyString(selection))
            {
                return true;
            }

            // Only the names the user ticked stay enabled in the registry. This must run before
            // AddReadSequence, because GetFields reads from the registry as it stands after this
            // call.
            EnableListed(registry, SplitString(selection, new char[] { '|' }));

            // The second sequence runs only if the first succeeds. A failure here returns false,
            // and any storage it already added stays in the list.
            if (!AddReadSequence(ref storages, (ResourceRegistry)registry, (string)fileName, MessageStrings.StringTable.GetString(64), 4096u))
            {
                return false;
            }
            return AddReadSequence(ref storages, (ResourceRegistry)registry, (string)fileName, MessageStrings.StringTable.GetString(4730), 256u);
        }

        /// <summary>
        /// Appends at most one storage per call. It returns true without adding anything when the
        /// registry has neither segments nor entries for name. It returns false as soon as any line
        /// is refused, and true only if the closing line is accepted.
        /// </summary>
        private bool AddReadSequence(ref List<IExchangeStorage> storages, ResourceRegistry source, string fileName, string name, uint blockSize)
        {
            SegmentTable table = null;
            List<ScriptRegistry.EntryRecord> entries = null;
            source.GetFields(name, fileName, out table, out entries);

            // table is dereferenced here, so GetFields must return a non-null table.
            if (GetSegmentCount(table.Segments) <= 0 && GetEntryCount(entries) <= 0)
            {
                return true;
            }

            IExchangeStorage storage = new CoExchangeStorageClass();
            // The storage is added to the list before any line is registered, so when a later
            // TryRegisterExchange fails, the caller's list still holds this partly filled storage.
            storages.Add(storage);
            if (!TryRegisterExchange(importer, storage, MessageStrings.StringTable.GetString(354)))
            {
                return false;
            }

            // The header line for the segment block is sent only when at least one segment exists.
            if (GetSegmentCount(table.Segments) > 0)
            {
                if (!TryRegisterExchange(importer, storage, ConcatStrings(MessageStrings.StringTable.GetString(414), name, MessageStrings.StringTable.GetString(450))))
                {
                    return false;
                }

                foreach (SegmentTable.Segment segment in table.Segments)
                {
                    // Splits each segment into chunks of at most blockSize bytes. Example: Start
                    // 0x1000, Length 10000, blockSize 4096 gives chunks at 0x1000 (4096), 0x2000
                    // (4096) and 0x3000 (1808). A segment of length 0 produces no lines.
                    uint offset = 0u;
                    while (offset < segment.Length)
                    {
                        uint address = segment.Start + offset;
                        uint length;
                        // The last chunk takes only what remains, so offset ends exactly at
                        // segment.Length and the loop stops.
                        if (segment.Length - offset >= blockSize)
                        {
                            length = blockSize;
                        }
                        else
                        {
                            length = segment.Length - offset;
                        }

                        if (!TryRegisterExchange(importer, storage, FormatString(ConcatStrings(MessageStrings.StringTable.GetString(476), name, MessageStrings.StringTable.GetString(508)), address, length)))
                        {
                            return false;
                        }
                        offset += length;
                    }
                }
            }

            if (GetEntryCount(entries) > 0)
            {
                foreach (ScriptRegistry.EntryRecord entry in entries)
                {
                    // The prefix is rebuilt for each entry, so settings from one entry never leak
                    // into the next.
                    string settings = MessageStrings.StringTable.GetString(598);
                    int index = 0;
                    foreach (ScriptRegistry.SettingRecord setting in entry.Settings.Values)
                    {
                        // Appends one formatted piece per setting, with a zero-based index,
                        // offset, size and position, in the order Settings.Values yields them.
                        // Example: two settings add pieces with index 0 and 1.
                        settings = (string)ConcatPair(settings, FormatArgs(MessageStrings.StringTable.GetString(4806), new object[] { index, setting.Offset, setting.Size, setting.Position }));
                        index++;
                    }

                    // The line joins four parts: the settings prefix, a header formatted with no
                    // arguments, the entry's resolved path after text replacement, and a fixed
                    // suffix. Formatting with no arguments still turns doubled braces in the
                    // header into single ones.
                    if (!TryRegisterExchange(importer, storage, ConcatFour(settings, FormatArgs(ConcatStrings(MessageStrings.StringTable.GetString(414), name, MessageStrings.StringTable.GetString(1182)), new object[0]), ReplaceText(entry.ResolvedPath, MessageStrings.StringTable.GetString(1512), MessageStrings.StringTable.GetString(1518)), MessageStrings.StringTable.GetString(1526))))
                    {
                        return false;
                    }
                }
            }

            // The closing line is sent even when only entries and no segments were written.
            return TryRegisterExchange(importer, storage, MessageStrings.StringTable.GetString(1580));
        }

        /// <summary>
        /// Casts both arguments and raises the helper's error event through FireOnError.
        /// </summary>
        internal static void RaiseError(object helper, object args)
        {
            ((ML2Mini.ECUHelper)helper).FireOnError((ML2Mini.ErrorEventArgs)args);
        }

        internal static object GetProtocolResource()
        {
            return ML2Mini.Properties.Resources.sZa5tR2pu();
        }

        internal static object GetProtocol(object manager)
        {
            return ((CarAPILib.IProtocolManager)manager).Protocol;
        }

        internal static object GetProtocolScript(object protocol)
        {
            return ((ECUConfiguratorLib.IProtocol)protocol).Script;
        }

        internal static object GetScriptHost(object script)
        {
            return ((ECUConfiguratorLib.IScript)script).ScriptHost;
        }

        /// <summary>
        /// Hands the expression text and the numeric value to the script host and returns whatever
        /// Evaluate produces.
        /// </summary>
        internal static object EvaluateExpression(object host, object expression, double value)
        {
            return ((ScriptAPILib.IScriptHost)host).Evaluate((string)expression, value);
        }

        internal static object ParseXml(object text)
        {
            return System.Xml.Linq.XDocument.Parse((string)text);
        }

        internal static object GetXmlRoot(object document)
        {
            return ((System.Xml.Linq.XDocument)document).Root;
        }

        internal static object ToXName(object name)
        {
            // Uses the implicit string-to-XName conversion, which throws for text that is not a
            // valid XML name.
            return (System.Xml.Linq.XName)(string)name;
        }

        internal static object GetXmlAttribute(object element, object name)
        {
            // XElement.Attribute returns null when the attribute is absent, and GetAttributeValue
            // would then throw on that null.
            return ((System.Xml.Linq.XElement)element).Attribute((System.Xml.Linq.XName)name);
        }

        internal static object GetAttributeValue(object attribute)
        {
            return ((System.Xml.Linq.XAttribute)attribute).Value;
        }

        internal static uint ParseUIntWithBase(object text, int numberBase)
        {
            // Convert.ToUInt32 accepts only bases 2, 8, 10 and 16. Example: "1F" with base 16
            // gives 31. Out-of-range text throws OverflowException.
            return System.Convert.ToUInt32((string)text, numberBase);
        }

        internal static void CreateRegistry(object target, object registryName)
        {
            ((ResourceRegistry)target).CreateRegistry((string)registryName);
        }

        internal static void ConfigureEntry(object target, object registryName, object key, object value, bool isHidden, bool isEnabled, object label)
        {
            ((ResourceRegistry)target).ConfigureEntry((string)registryName, (string)key, (string)value, isHidden, isEnabled, (string)label);
        }

        internal static void ReserveExclusiveRange(object target, object registryName, object key, object settingName, uint position, uint offset, uint size)
        {
            ((ResourceRegistry)target).ReserveExclusiveRange((string)registryName, (string)key, (string)settingName, position, offset, size);
        }

        internal static void SetRangeValue(object target, object key, object settingName, uint position)
        {
            ((ResourceRegistry)target).SetRangeValue((string)key, (string)settingName, position);
        }

        internal static bool HasRegistry(object target, object registryName)
        {
            return ((ResourceRegistry)target).HasRegistry((string)registryName);
        }

        internal static void SetFieldFlags(object target, bool isHidden, bool isEnabled)
        {
            ((ResourceRegistry)target).SetFieldFlags(isHidden, isEnabled);
        }

        internal static void SetFlagForName(object target, object key, bool isHidden, bool isEnabled)
        {
            ((ResourceRegistry)target).SetFlagForName((string)key, isHidden, isEnabled);
        }

        internal static object ShowSelectionDialog(object utilities, object title, object caption, object widths, object names, object values, bool multiSelect, object columns)
        {
            return ((ScriptAPILib.IScriptUtilities)utilities).ShowCheckList((string)title, (string)caption, widths, names, values, multiSelect, (string)columns);
        }

        internal static bool IsEmptyString(object text)
        {
            // The cast throws InvalidCastException for a non-string argument. Both null and ""
            // count as empty.
            return string.IsNullOrEmpty((string)text);
        }

        internal static object SplitString(object text, object separators)
        {
            // Empty pieces are kept. Example: "A||B" split on '|' yields "A", "", "B", and all
            // three go to EnableListed.
            return ((string)text).Split((char[])separators);
        }

        internal static void EnableListed(object target, object keys)
        {
            ((ResourceRegistry)target).EnableListed((string[])keys);
        }

        internal static int GetSegmentCount(object segments)
        {
            // Throws for a null list instead of returning 0. AddReadSequence relies on GetFields
            // returning a list.
            return ((List<SegmentTable.Segment>)segments).Count;
        }

        internal static int GetEntryCount(object entries)
        {
            return ((List<ScriptRegistry.EntryRecord>)entries).Count;
        }

        internal static bool TryRegisterExchange(object target, object storage, object line)
        {
            // The importer's boolean result is what AddReadSequence uses to decide whether to
            // stop.
            return ((ExchangeImporter)target).TryRegisterExchange((IExchangeStorage)storage, (string)line);
        }

        internal static object ConcatStrings(object first, object second, object third)
        {
            return string.Concat((string)first, (string)second, (string)third);
        }

        internal static object FormatString(object format, object first, object second)
        {
            return string.Format((string)format, first, second);
        }

        /// <summary>
        /// The args object must be an object[], or the cast throws. An empty array is valid as long
        /// as the format has no placeholders.
        /// </summary>
        internal static object FormatArgs(object format, object args)
        {
            return string.Format((string)format, (object[])args);
        }

        internal static object ConcatPair(object first, object second)
        {
            return string.Concat((string)first, (string)second);
        }

        internal static object ReplaceText(object text, object oldValue, object newValue)
        {
            return ((string)text).Replace((string)oldValue, (string)newValue);
        }

        internal static object ConcatFour(object first, object second, object third, object fourth)
        {
            return string.Concat((string)first, (string)second, (string)third, (string)fourth);
        }

        internal static long GetFileLength(object file)
        {
            // FileInfo.Length throws FileNotFoundException when the file does not exist.
            return ((System.IO.FileInfo)file).Length;
        }

        internal static System.Windows.Forms.DialogResult ShowMessage(object text)
        {
            // A plain MessageBox with one OK button, so the result is normally DialogResult.OK.
            return System.Windows.Forms.MessageBox.Show((string)text);
        }
    }
}
