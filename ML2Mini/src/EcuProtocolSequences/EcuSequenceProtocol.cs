/*
 * Builds the exchange storages that script reading and writing of ECU memory for a fixed set of
 * ECU types. Each Generate method configures the shared ResourceRegistry field, lets the user
 * choose items in a checklist, enables only the chosen ones, and then hands the registry to an
 * Append method. That method turns the registry's segments and entries into registered exchange
 * strings inside one new storage added to the caller's list. Before anything is generated, the
 * write path also checks the input file's length against three accepted sizes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using CarExchangeStorageLib;
using EcuCommunication;
using ExchangeModel;
using ExchangeScripting;
using FileIndexModel;
using MessageStrings;
using ML2Mini;
using ML2Mini.Properties;
using ScriptAPILib;

namespace EcuProtocolSequences
{
    internal class EcuSequenceProtocol : ECUHelper
    {
        private ExchangeImporter exchangeImporter = new ExchangeImporter();

        private ResourceRegistry registry = new ResourceRegistry();
        private object scriptContext;
        /// <summary>
        /// Size bounds for the write path: the full image size, the calibration region's start, end
        /// and size, and a trailer size that may follow calibration data in a file.
        /// </summary>
        private uint fullImageSize;
        private uint calibrationStart;
        private uint protocolValue1;
        private uint protocolValue2;
        private uint protocolValue3;
        private uint protocolValue4;
        private uint trailerSize;
        private uint calibrationEnd;
        private uint calibrationSize;

        /// <summary>
        /// The registry layout and the image enabledIndices live in the protocol data, so the registry
        /// starts empty.
        /// </summary>
        public EcuSequenceProtocol(ECUType type) : base(type)
        {
        }

        /// <summary>
        /// Index 0 keeps the enum's default value and index 1 is Write; each get returns a new
        /// array.
        /// </summary>
        public override ECUFunctions[] ecuFunctions
        {
            get
            {
                ECUFunctions[] functions = new ECUFunctions[2];
                functions[1] = ECUFunctions.Write;
                return functions;
            }
        }

        /// <summary>
        /// Plain, CAN/Protect and Repair variants each share one protocol resource, and any type
        /// outside these cases gets null.
        /// </summary>
        public override string GetProtocolData()
        {
            switch (ecuType)
            {
                case ECUType.M74_5:
                case ECUType.M75:
                case ECUType.Mikas12:
                    return Resources.hHhkM0QpO();
                case ECUType.M74_5_CAN:
                case ECUType.M86_Protect:
                    return Resources.mpIRpTbUK();
                case ECUType.M74_5_Repair:
                case ECUType.M75_Repair:
                case ECUType.Mikas12_Repair:
                case ECUType.M86_Protect_Repair:
                    return Resources.lkwGBAi4o();
                default:
                    return null;
            }
        }

        public override bool GenerateReadSequence(ref List<IExchangeStorage> exchangeStorages, object outputFileName)
        {
            // A null list cannot receive storages, so the request fails before the registry is
            // touched.
            if (exchangeStorages == null)
            {
                return false;
            }
            // Read settings are applied to the registry before names are collected for the
            // checklist.
            registry.SetRangeFlag(StringTable.GetString(64), StringTable.GetString(9594), true);
            registry.SetRangeFlag(StringTable.GetString(4662), StringTable.GetString(9594), true);
            registry.SetRangeValue(StringTable.GetString(116), StringTable.GetString(104), 0u);
            registry.SetFieldFlags(true, true);
            registry.SetFlagForName(StringTable.GetString(4662), true, false);

            bool hasLabels = false;
            uint[] enabledIndices = null;
            string[] names = registry.CollectNames(ref hasLabels, ref enabledIndices);
            uint[] columnWidths = new uint[1];
            columnWidths[0] = 100u;
            // Labels in the checklist get a second column, so the widths split 70/30 instead of one
            // 100-wide column.
            if (hasLabels)
            {
                columnWidths = new uint[2];
                columnWidths[0] = 70u;
                columnWidths[1] = 30u;
            }

            IScriptUtilities scriptUtilities = new CoScriptUtilitiesClass();
            // The checklist opens with the indices returned by CollectNames already enabled.
            string selection = (string)scriptUtilities.ShowCheckList(StringTable.GetString(222), StringTable.GetString(268), columnWidths, names, enabledIndices, true, StringTable.GetString(348));
            // The checklist returns the chosen names joined by '|'. Every name not in that list is
            // disabled in the registry before storages are built.
            registry.EnableListed(selection.Split(new char[1] { '|' }));

            // Reads use a single block size of 4096, and the same string passed as the first range
            // name serves as the ECU name in every exchange string.
            return AppendReadStorage(ref exchangeStorages, registry, (string)outputFileName, StringTable.GetString(64), 4096u);
        }

        /// <summary>
        /// Creates a storage that opens with a fixed exchange, reads each segment in chunks of at
        /// most blockSize, then adds one exchange per entry, and finally closes the sequence.
        /// Returns false as soon as any registration fails.
        /// </summary>
        private bool AppendReadStorage(ref List<IExchangeStorage> exchangeStorages, ResourceRegistry resourceRegistry, string outputFileName, string ecuName, uint blockSize)
        {
            SegmentTable segmentTable = null;
            List<ScriptRegistry.EntryRecord> entries = null;
            resourceRegistry.GetFields(ecuName, outputFileName, out segmentTable, out entries);
            // With no segments and no entries, no storage is added and the call counts as success.
            if (segmentTable.Segments.Count <= 0 && entries.Count <= 0)
            {
                return true;
            }

            IExchangeStorage exchangeStorage = new CoExchangeStorageClass();
            // The storage joins the list before anything is registered, so after a failed
            // registration it stays in the list partly filled while false is returned.
            exchangeStorages.Add(exchangeStorage);
            if (!exchangeImporter.TryRegisterExchange(exchangeStorage, StringTable.GetString(354)))
            {
                return false;
            }

            if (segmentTable.Segments.Count > 0)
            {
                if (!exchangeImporter.TryRegisterExchange(exchangeStorage, StringTable.GetString(414) + ecuName + StringTable.GetString(450)))
                {
                    return false;
                }
                foreach (SegmentTable.Segment segment in segmentTable.Segments)
                {
                    uint offset = 0u;
                    while (offset < segment.Length)
                    {
                        uint address = segment.Start + offset;
                        // The last chunk is shortened to what remains. For example, a segment of
                        // length 10000 with blockSize 4096 gives reads at offsets 0, 4096 and
                        // 8192, with lengths 4096, 4096 and 1808.
                        uint length = segment.Length - offset >= blockSize ? blockSize : segment.Length - offset;
                        if (!exchangeImporter.TryRegisterExchange(exchangeStorage, string.Format(StringTable.GetString(476) + ecuName + StringTable.GetString(508), address, length)))
                        {
                            return false;
                        }
                        offset += length;
                    }
                }
            }

            if (entries.Count > 0)
            {
                foreach (ScriptRegistry.EntryRecord entry in entries)
                {
                    // Every setting of the entry adds one formatted piece with a running index
                    // from 0 and its offset, size and position; the entry's command and its path,
                    // with one substring replaced, follow after them.
                    string settingsText = StringTable.GetString(598);
                    int index = 0;
                    foreach (ScriptRegistry.SettingRecord setting in entry.Settings.Values)
                    {
                        settingsText = settingsText + string.Format(StringTable.GetString(4806), index, setting.Offset, setting.Size, setting.Position);
                        index++;
                    }
                    if (!exchangeImporter.TryRegisterExchange(exchangeStorage, settingsText + string.Format(StringTable.GetString(414) + ecuName + StringTable.GetString(1182), new object[0]) + entry.ResolvedPath.Replace(StringTable.GetString(1512), StringTable.GetString(1518)) + StringTable.GetString(1526)))
                    {
                        return false;
                    }
                }
            }

            // The closing exchange is registered last, and its result becomes the method's result.
            return exchangeImporter.TryRegisterExchange(exchangeStorage, StringTable.GetString(1580));
        }

        public override bool GenerateWriteSequence(ref List<IExchangeStorage> exchangeStorages, byte[] inputData, object inputFileName)
        {
            if (exchangeStorages == null)
            {
                return false;
            }

            // Repair variants turn both range flags on and the other known types turn them off;
            // any other type fails before the file is opened.
            switch (ecuType)
            {
                case ECUType.M74_5:
                case ECUType.M74_5_CAN:
                case ECUType.M75:
                case ECUType.Mikas12:
                case ECUType.M86_Protect:
                    registry.SetRangeFlag(StringTable.GetString(64), StringTable.GetString(9594), false);
                    registry.SetRangeFlag(StringTable.GetString(4662), StringTable.GetString(9594), false);
                    break;
                case ECUType.M74_5_Repair:
                case ECUType.M75_Repair:
                case ECUType.Mikas12_Repair:
                case ECUType.M86_Protect_Repair:
                    registry.SetRangeFlag(StringTable.GetString(64), StringTable.GetString(9594), true);
                    registry.SetRangeFlag(StringTable.GetString(4662), StringTable.GetString(9594), true);
                    break;
                default:
                    return false;
            }

            // The size checks below use the length of the file on disk.
            long fileLength = new FileInfo((string)inputFileName).Length;
            switch (ecuType)
            {
                case ECUType.M74_5:
                case ECUType.M74_5_CAN:
                case ECUType.M74_5_Repair:
                    // For the M74_5 family, a longer file is reported and treated as a full image.
                    // A file exactly calibrationSize plus trailerSize long is reported and treated
                    // as calibration-only. For example, with a calibration size of 1000 and a
                    // trailer of 24, a 1024-length file is handled as 1000.
                    if (fileLength > fullImageSize)
                    {
                        MessageBox.Show(string.Format(StringTable.GetString(9652), fileLength, fullImageSize));
                        fileLength = fullImageSize;
                    }
                    if (fileLength == calibrationSize + trailerSize)
                    {
                        MessageBox.Show(string.Format(StringTable.GetString(9652), fileLength, calibrationSize));
                        fileLength = calibrationSize;
                    }
                    break;
            }

            registry.SetFieldFlags(false, false);
            // The accepted part length comes from the registry's span for the ECU name, so it
            // depends on the protocol data loaded there.
            uint partLength = registry.GetSpanLength(StringTable.GetString(64));
            // Order matters here. A full image is tested before the part length, so if both enabledIndices
            // ever match, the first branch wins. Any size matching none of the three is rejected
            // with a message.
            if (fileLength == fullImageSize)
            {
                registry.SetFlagForName(StringTable.GetString(64), true, true);
                registry.SetFlagForName(StringTable.GetString(116), true, false);
                // For a full image, the calibration range value is set to calibrationEnd minus
                // calibrationStart. A calibration-only file resets it to 0 below.
                registry.SetRangeValue(StringTable.GetString(116), StringTable.GetString(104), calibrationEnd - calibrationStart);
            }
            else if (fileLength == partLength)
            {
                registry.SetFlagForName(StringTable.GetString(64), true, true);
            }
            else if (fileLength == calibrationSize)
            {
                registry.SetFlagForName(StringTable.GetString(116), true, true);
                registry.SetRangeValue(StringTable.GetString(116), StringTable.GetString(104), 0u);
            }
            else
            {
                // The message lists all three accepted enabledIndices, and nothing is generated.
                MessageBox.Show(string.Format(StringTable.GetString(9746), fullImageSize, partLength, calibrationSize));
                return false;
            }

            bool hasLabels = false;
            uint[] enabledIndices = null;
            string[] names = registry.CollectNames(ref hasLabels, ref enabledIndices);
            uint[] columnWidths = new uint[1];
            columnWidths[0] = 100u;
            if (hasLabels)
            {
                columnWidths = new uint[2];
                columnWidths[0] = 70u;
                columnWidths[1] = 30u;
            }

            IScriptUtilities scriptUtilities = new CoScriptUtilitiesClass();
            string selection = (string)scriptUtilities.ShowCheckList(StringTable.GetString(1832), StringTable.GetString(1878), columnWidths, names, enabledIndices, true, StringTable.GetString(348));
            registry.EnableListed(selection.Split(new char[1] { '|' }));

            // Writes are emitted in parts of 32768 and again in blocks of 4096, with the same ECU
            // name string as reads.
            return AppendWriteStorage(ref exchangeStorages, registry, (string)inputFileName, StringTable.GetString(64), 32768u, 4096u);
        }

        /// <summary>
        /// Creates a storage that opens with a fixed exchange, writes every entry setting, and
        /// then, for each segment, emits part exchanges followed by block exchanges before the
        /// closing exchange. Returns false on the first failed registration.
        /// </summary>
        private bool AppendWriteStorage(ref List<IExchangeStorage> exchangeStorages, ResourceRegistry resourceRegistry, string inputFileName, string ecuName, uint partSize, uint blockSize)
        {
            SegmentTable segmentTable = null;
            List<ScriptRegistry.EntryRecord> entries = null;
            resourceRegistry.GetFields(ecuName, inputFileName, out segmentTable, out entries);
            // As with reads, an empty registry selection adds no storage and succeeds.
            if (segmentTable.Segments.Count <= 0 && entries.Count <= 0)
            {
                return true;
            }

            IExchangeStorage exchangeStorage = new CoExchangeStorageClass();
            exchangeStorages.Add(exchangeStorage);
            if (!exchangeImporter.TryRegisterExchange(exchangeStorage, StringTable.GetString(354)))
            {
                return false;
            }

            // Entries come before segments here, the reverse of the read order.
            if (entries.Count > 0)
            {
                if (!exchangeImporter.TryRegisterExchange(exchangeStorage, StringTable.GetString(414) + ecuName + StringTable.GetString(450)))
                {
                    return false;
                }
                foreach (ScriptRegistry.EntryRecord entry in entries)
                {
                    foreach (ScriptRegistry.SettingRecord setting in entry.Settings.Values)
                    {
                        // One exchange is made per setting, carrying the entry path with one
                        // substring replaced, then the setting's position, size and offset, in
                        // that order.
                        if (!exchangeImporter.TryRegisterExchange(exchangeStorage, string.Format(StringTable.GetString(414) + ecuName + StringTable.GetString(1960), entry.Path.Replace(StringTable.GetString(1512), StringTable.GetString(1518)), setting.Position, setting.Size, setting.Offset)))
                        {
                            return false;
                        }
                    }
                }
            }

            if (segmentTable.Segments.Count > 0)
            {
                // This exchange, with constant address and length arguments, is registered once
                // before any segment work.
                if (!exchangeImporter.TryRegisterExchange(exchangeStorage, string.Format(StringTable.GetString(2300) + ecuName + StringTable.GetString(508), 12586752, 128)))
                {
                    return false;
                }
                foreach (SegmentTable.Segment segment in segmentTable.Segments)
                {
                    // A partSize of 0 skips the part stage, and only block exchanges are made for
                    // the segment.
                    if (partSize > 0u)
                    {
                        uint partOffset = 0u;
                        while (partOffset < segment.Length)
                        {
                            uint partAddress = segment.Start + partOffset;
                            // For example, a segment of length 40000 with partSize 32768 gives
                            // parts of 32768 and 7232.
                            uint partLength = segment.Length - partOffset >= partSize ? partSize : segment.Length - partOffset;
                            if (!exchangeImporter.TryRegisterExchange(exchangeStorage, string.Format(StringTable.GetString(2300) + ecuName + StringTable.GetString(508), partAddress, partLength)))
                            {
                                return false;
                            }
                            partOffset += partLength;
                        }
                    }

                    // The blocks cover the same segment again with a different command. With
                    // blockSize 4096 and length 40000, this gives nine blocks of 4096 and a last
                    // one of 3136.
                    uint blockOffset = 0u;
                    while (blockOffset < segment.Length)
                    {
                        uint blockAddress = segment.Start + blockOffset;
                        uint blockLength = segment.Length - blockOffset >= blockSize ? blockSize : segment.Length - blockOffset;
                        if (!exchangeImporter.TryRegisterExchange(exchangeStorage, string.Format(StringTable.GetString(2334) + ecuName + StringTable.GetString(508), blockAddress, blockLength)))
                        {
                            return false;
                        }
                        blockOffset += blockLength;
                    }
                }
            }

            // The closing exchange ends the sequence, and its registration result is returned.
            return exchangeImporter.TryRegisterExchange(exchangeStorage, StringTable.GetString(1580));
        }
    }
}
