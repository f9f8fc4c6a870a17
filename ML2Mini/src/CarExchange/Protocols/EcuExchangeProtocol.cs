/*
 * Builds the command sequences for reading and writing an ECU, based on the names held in a
 * resource registry. GenerateReadSequence and GenerateWriteSequence each set flags on the registry
 * and show its names in a checklist. They then enable the names the user picks and pass control to
 * ReadDownloadQueue or ProgramDownloadQueue. Those helpers get a segment table and entry records
 * from the registry and create one storage object, which they append to the caller's queue. They
 * register text commands on it through the importer, splitting each segment into fixed-size
 * address chunks. The registry and importer are created once per helper and reused by every call.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;

using CarExchangeStorageLib;
using EcuCommunication;
using ExchangeModel;
using ExchangeScripting;
using FileIndexModel;
using ML2Mini;
using ML2Mini.Properties;

namespace CarExchange.Protocols
{
    class EcuExchangeProtocol : ECUHelper
    {
        #region Members

        /// <summary>
        /// Both are typed as object and cast back to ExchangeImporter and ResourceRegistry at each
        /// use, so one instance of each serves every read and write sequence of this helper.
        /// </summary>
        object importer = new ExchangeImporter(), registry = new ResourceRegistry();
        /// <summary>
        /// fullImageSize and calibrationImageSize are the only ROM file lengths
        /// GenerateWriteSequence accepts, and calibrationEnd minus calibrationStart becomes the
        /// range value for a full image.
        /// </summary>
        uint fullImageSize, calibrationStart, configValueA, configValueB;
        uint configValueC, calibrationEnd;
        uint calibrationImageSize;

        #endregion

        /// <summary>
        /// The registry layout and the image sizes live in the protocol data, so the registry
        /// starts empty.
        /// </summary>
        public EcuExchangeProtocol(ECUType type) : base(type)
        {
        }

        #region Properties

        /// <summary>
        /// A list of functions to be used in this helper
        /// </summary>
        public override ECUHelper.ECUFunctions[] ecuFunctions
            => new ECUHelper.ECUFunctions[] { ECUHelper.ECUFunctions.Write, default(ECUHelper.ECUFunctions) };

        #endregion

        #region Methods

        /// <summary>
        /// Get the protocol data from the resources
        /// </summary>
        /// <returns>A string holding the protocol data</returns>
        public override string GetProtocolData()
        {
            return Resources.BwwaF6gU8();
        }

        /// <summary>
        /// Generate the read sequence
        /// </summary>
        /// <param name="cmdQueue">Command queue to fill (must not be null)</param>
        /// <param name="strOutputFile">Path of the file to read into</param>
        /// <returns>True on success, false on fail</returns>
        public override bool GenerateReadSequence(ref List<IExchangeStorage> cmdQueue, object strOutputFile)
        {
            bool hasLabels;
            uint[] enabledIndices, widths;
            string selection;
            string[] names;
            ScriptAPILib.CoScriptUtilities scriptUtilities;

            // A null queue fails before the registry is touched; a read then sets the range value
            // to 0 and both field flags to true, where the write path clears them.
            if (cmdQueue == null)
            {
                return false;
            }

            ((ResourceRegistry)registry).SetRangeValue(MessageStrings.StringTable.GetString(116), MessageStrings.StringTable.GetString(104), 0);
            ((ResourceRegistry)registry).SetFieldFlags(true, true);
            ((ResourceRegistry)registry).SetFlagForName(MessageStrings.StringTable.GetString(4662), true, false);

            /* Get file list. */
            hasLabels = false;
            enabledIndices = null;
            // CollectNames fills hasLabels and enabledIndices, so both must be reset before each
            // call.
            names = ((ResourceRegistry)registry).CollectNames(ref hasLabels, ref enabledIndices);

            // Default single column of width 100, kept when no entry carries a label.
            widths = new uint[] { 100 };
            if (hasLabels)
            {
                // When an entry has a label, the checklist gets a two-column 70/30 layout instead
                // of the single 100 column.
                widths = new uint[] { 70, 30 };
            }

            scriptUtilities = new ScriptAPILib.CoScriptUtilitiesClass();
            // The picked names come back as one '|' separated string, which is split and handed to
            // EnableListed below.
            selection = (string)scriptUtilities.ShowCheckList(MessageStrings.StringTable.GetString(222), MessageStrings.StringTable.GetString(268), widths, names, enabledIndices, true, MessageStrings.StringTable.GetString(348));
            // A cancelled or empty pick counts as success, so true is returned and no storage
            // object is added to the queue.
            if (string.IsNullOrEmpty(selection))
            {
                return true;
            }

            ((ResourceRegistry)registry).EnableListed(selection.Split(new char[] { '|' }));

            // Reads use 0x1000 chunks, so a segment of length 0x2500 becomes reads at offsets 0,
            // 0x1000 and 0x2000 with sizes 0x1000, 0x1000 and 0x500.
            return ReadDownloadQueue(ref cmdQueue, (ResourceRegistry)registry, (string)strOutputFile, MessageStrings.StringTable.GetString(64), 0x1000);
        }

        /// <summary>
        /// Add the storage commands that read the selected segments and entries.
        /// </summary>
        /// <returns>true if successful</returns>
        private bool ReadDownloadQueue(ref List<IExchangeStorage> cmdQueue,
            ResourceRegistry registryHelper, string filePath, string unitName,
            uint chunkSize)
        {
            SegmentTable segmentTable;
            List<ScriptRegistry.EntryRecord> entries;
            // GetFields fills both outputs for this unit and file, and the rest of the method only
            // reads them.
            registryHelper.GetFields(unitName, filePath, out segmentTable, out entries);

            // With no segments and no entries the method returns true without adding a storage
            // object, so the caller's queue stays as it was.
            if (segmentTable.Segments.Count == 0 && entries.Count == 0)
            {
                return true;
            }

            ExchangeImporter exchangeImporter = (ExchangeImporter)importer;
            IExchangeStorage storage = new CoExchangeStorageClass();
            // The storage is added before any command is registered, so after a later failure the
            // queue still holds the partly filled storage object.
            cmdQueue.Add(storage);

            // Every command is registered in order on the same storage, and the first false from
            // TryRegisterExchange ends the method with false.
            if (false == exchangeImporter.TryRegisterExchange(storage, MessageStrings.StringTable.GetString(354)))
            {
                return false;
            }

            // The unit header command is only sent when there is at least one segment to read.
            if (segmentTable.Segments.Count > 0)
            {
                if (false == exchangeImporter.TryRegisterExchange(storage, MessageStrings.StringTable.GetString(414) + unitName + MessageStrings.StringTable.GetString(450)))
                {
                    return false;
                }

                foreach (SegmentTable.Segment segment in segmentTable.Segments)
                {
                    uint offset = 0;
                    while (offset < segment.Length)
                    {
                        uint address = segment.Start + offset;
                        // A full chunk is taken while at least chunkSize remains, otherwise just
                        // the remainder, so the last read ends exactly at segment.Start +
                        // segment.Length.
                        uint size = (segment.Length - offset >= chunkSize) ? chunkSize : segment.Length - offset;
                        if (false == exchangeImporter.TryRegisterExchange(storage, string.Format(MessageStrings.StringTable.GetString(476) + unitName + MessageStrings.StringTable.GetString(508), address, size)))
                        {
                            return false;
                        }
                        // offset grows by exactly the size just queued, so it stops equal to
                        // segment.Length, and a zero-length segment queues no command.
                        offset += size;
                    }
                }
            }

            // Entries are queued after all segment reads, and a closing command follows even when
            // neither part added anything.
            if (entries.Count > 0)
            {
                foreach (ScriptRegistry.EntryRecord entry in entries)
                {
                    // Each entry gets one command made of this prefix, one clause per setting, the
                    // unit part, the entry's ResolvedPath with one substring swapped, and a
                    // closing string.
                    string settingsCommand = MessageStrings.StringTable.GetString(598);
                    int ix = 0;
                    foreach (ScriptRegistry.SettingRecord setting in entry.Settings.Values)
                    {
                        // Format arguments are the running index from 0, then the setting's
                        // Offset, Size and Position.
                        settingsCommand += string.Format(MessageStrings.StringTable.GetString(4806), new object[] { ix, setting.Offset, setting.Size, setting.Position });
                        ix++;
                    }

                    if (false == exchangeImporter.TryRegisterExchange(storage, settingsCommand
                        + string.Format(MessageStrings.StringTable.GetString(414) + unitName + MessageStrings.StringTable.GetString(1182), new object[0])
                        + entry.ResolvedPath.Replace(MessageStrings.StringTable.GetString(1512), MessageStrings.StringTable.GetString(1518))
                        + MessageStrings.StringTable.GetString(1526)))
                    {
                        return false;
                    }
                }
            }

            /* All done! */
            return exchangeImporter.TryRegisterExchange(storage, MessageStrings.StringTable.GetString(1580));
        }

        /// <summary>
        /// Generate the write sequence
        /// </summary>
        /// <param name="cmdQueue">Command queue to fill (must not be null)</param>
        /// <param name="bufferWrite">Unused</param>
        /// <param name="strInputFile">Path to a ROM file</param>
        /// <returns>True on success, false on fail</returns>
        public override bool GenerateWriteSequence(ref List<IExchangeStorage> cmdQueue, byte[] bufferWrite, object strInputFile)
        {
            bool hasLabels;
            uint[] enabledIndices, widths;
            string selection;
            string[] names;
            ScriptAPILib.CoScriptUtilities scriptUtilities;
            long fileLength;

            // As in the read path, a null queue fails first; here the field flags are then cleared
            // with SetFieldFlags(false, false).
            if (cmdQueue == null)
            {
                return false;
            }

            // The input file's size decides what is written, and a missing file makes
            // FileInfo.Length throw instead of returning false.
            fileLength = new FileInfo((string)strInputFile).Length;
            ((ResourceRegistry)registry).SetFieldFlags(false, false);

            // A full image enables the unit and the range, sized calibrationEnd minus
            // calibrationStart, while a calibration-sized file enables only the range with value
            // 0. If both sizes were equal, this first branch would win.
            if (fileLength == fullImageSize)
            {
                ((ResourceRegistry)registry).SetFlagForName(MessageStrings.StringTable.GetString(64), true, true);
                ((ResourceRegistry)registry).SetFlagForName(MessageStrings.StringTable.GetString(116), true, false);
                ((ResourceRegistry)registry).SetRangeValue(MessageStrings.StringTable.GetString(116), MessageStrings.StringTable.GetString(104), calibrationEnd - calibrationStart);
            }
            else if (fileLength == calibrationImageSize)
            {
                ((ResourceRegistry)registry).SetFlagForName(MessageStrings.StringTable.GetString(116), true, true);
                ((ResourceRegistry)registry).SetRangeValue(MessageStrings.StringTable.GetString(116), MessageStrings.StringTable.GetString(104), 0);
            }
            else
            {
                /* Reject rom files with a different size. */
                MessageBox.Show(string.Format(MessageStrings.StringTable.GetString(17722), fullImageSize, calibrationImageSize, fullImageSize));
                // Any other length shows a message listing the accepted sizes and fails before the
                // checklist appears.
                return false;
            }

            /* Get file list. */
            hasLabels = false;
            enabledIndices = null;
            names = ((ResourceRegistry)registry).CollectNames(ref hasLabels, ref enabledIndices);

            // Same layout rule as the read path: one column of 100, or 70/30 when CollectNames
            // reports labels.
            widths = new uint[] { 100 };
            if (hasLabels)
            {
                widths = new uint[] { 70, 30 };
            }

            scriptUtilities = new ScriptAPILib.CoScriptUtilitiesClass();
            selection = (string)scriptUtilities.ShowCheckList(MessageStrings.StringTable.GetString(1832), MessageStrings.StringTable.GetString(1878), widths, names, enabledIndices, true, MessageStrings.StringTable.GetString(348));
            // An empty pick returns true with nothing queued, as in the read path.
            if (string.IsNullOrEmpty(selection))
            {
                return true;
            }

            ((ResourceRegistry)registry).EnableListed(selection.Split(new char[] { '|' }));

            // Writes erase in 0x8000 steps and program in 0x1000 steps.
            return ProgramDownloadQueue(ref cmdQueue, (ResourceRegistry)registry, (string)strInputFile, MessageStrings.StringTable.GetString(64), 0x8000, 0x1000);
        }

        /// <summary>
        /// Add the storage commands that write the selected entries and segments.
        /// </summary>
        /// <returns>true if successful</returns>
        private bool ProgramDownloadQueue(ref List<IExchangeStorage> cmdQueue,
            ResourceRegistry registryHelper, string filePath, string unitName,
            uint eraseChunkSize, uint writeChunkSize)
        {
            SegmentTable segmentTable;
            List<ScriptRegistry.EntryRecord> entries;
            registryHelper.GetFields(unitName, filePath, out segmentTable, out entries);

            // With nothing selected the method returns true and leaves the queue as it was.
            if (segmentTable.Segments.Count == 0 && entries.Count == 0)
            {
                return true;
            }

            ExchangeImporter exchangeImporter = (ExchangeImporter)importer;
            IExchangeStorage storage = new CoExchangeStorageClass();
            // The storage joins the queue before its first command, so a failure leaves a partly
            // filled storage object in it.
            cmdQueue.Add(storage);

            if (false == exchangeImporter.TryRegisterExchange(storage, MessageStrings.StringTable.GetString(354)))
            {
                return false;
            }

            // Entry settings are written before any segment is touched. Each setting is its own
            // command, carrying entry.Path with the same substring swap, then Position, Size and
            // Offset.
            if (entries.Count > 0)
            {
                if (false == exchangeImporter.TryRegisterExchange(storage, MessageStrings.StringTable.GetString(414) + unitName + MessageStrings.StringTable.GetString(450)))
                {
                    return false;
                }

                foreach (ScriptRegistry.EntryRecord entry in entries)
                {
                    foreach (ScriptRegistry.SettingRecord setting in entry.Settings.Values)
                    {
                        if (false == exchangeImporter.TryRegisterExchange(storage, string.Format(MessageStrings.StringTable.GetString(414) + unitName + MessageStrings.StringTable.GetString(1960), new object[] {
                            entry.Path.Replace(MessageStrings.StringTable.GetString(1512), MessageStrings.StringTable.GetString(1518)),
                            setting.Position,
                            setting.Size,
                            setting.Offset })))
                        {
                            return false;
                        }
                    }
                }
            }

            // This command sits between the entry writes and the segment work, and it is sent even
            // when there are no entries.
            if (false == exchangeImporter.TryRegisterExchange(storage, MessageStrings.StringTable.GetString(17946)))
            {
                return false;
            }

            // After the last segment, one closing command ends the storage, and its registration
            // result becomes the method's result.
            if (segmentTable.Segments.Count > 0)
            {
                foreach (SegmentTable.Segment segment in segmentTable.Segments)
                {
                    uint offset;
                    // An eraseChunkSize of 0 skips erasing, while the write loop below still runs.
                    if (eraseChunkSize > 0)
                    {
                        offset = 0;
                        while (offset < segment.Length)
                        {
                            uint address = segment.Start + offset;
                            // With 0x8000 steps, a segment of length 0x9000 is erased as 0x8000 at
                            // Start and 0x1000 at Start + 0x8000.
                            uint size = (segment.Length - offset >= eraseChunkSize) ? eraseChunkSize : segment.Length - offset;
                            if (false == exchangeImporter.TryRegisterExchange(storage, string.Format(MessageStrings.StringTable.GetString(2300) + unitName + MessageStrings.StringTable.GetString(508), address, size)))
                            {
                                return false;
                            }
                            offset += size;
                        }
                    }

                    // Each segment is fully erased before its first write command, and the write
                    // pass starts again at offset 0.
                    offset = 0;
                    while (offset < segment.Length)
                    {
                        uint address = segment.Start + offset;
                        // The test is written the other way round from the erase loop but picks
                        // the same size: the remainder when it is shorter than writeChunkSize,
                        // otherwise a full chunk.
                        uint size = (segment.Length - offset < writeChunkSize) ? segment.Length - offset : writeChunkSize;
                        if (false == exchangeImporter.TryRegisterExchange(storage, string.Format(MessageStrings.StringTable.GetString(2334) + unitName + MessageStrings.StringTable.GetString(508), address, size)))
                        {
                            return false;
                        }
                        offset += size;
                    }
                }
            }

            /* All done! */
            return exchangeImporter.TryRegisterExchange(storage, MessageStrings.StringTable.GetString(1580));
        }

        #endregion
    }
}
