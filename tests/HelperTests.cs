/*
 * Builds read and write sequences for each unit family through the helper that a new window hands
 * out for the type, then reads the queued KWP2000 packets back to check regions, transfer sizes,
 * checksums and expected answers. Build and Write wrap the helper call, and Items and Requests
 * list a storage's packets. Regions and Blocks print a storage as one string, so a single
 * assertion covers a whole sequence. A User around a call answers the helper's questions and
 * records its messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using CarExchangeStorageLib;
using Xunit;
using ECUType = ML2Mini.ECUHelper.ECUType;
using Window = ML2Mini.ML2Mini;

namespace Tests
{
    /// <summary>
    /// Each unit family's sequences, built by the helper that the window creates for the type.
    /// </summary>
    public class HelperTests
    {
        /// <summary>
        /// A null image builds the read sequence into read.bin; any other image builds the write
        /// sequence. The window is disposed after the helper has queued its storages, and the
        /// caller keeps them.
        /// </summary>
        private static bool Build(ECUType type, byte[] image, out List<IExchangeStorage> storages)
        {
            storages = new List<IExchangeStorage>();
            using (Window window = new Window())
                return image == null ? window.Helper(type).GenerateReadSequence(ref storages, "read.bin") : window.Helper(type).GenerateWriteSequence(ref storages, image, "image.bin");
        }

        private static List<IExchangeStorage> Write(ECUType type, byte[] image)
        {
            Assert.True(Build(type, image, out List<IExchangeStorage> storages));
            return storages;
        }

        private static IEnumerable<IExchangeData> Items(IExchangeStorage storage) =>
            Enumerable.Range(0, (int)storage.count).Select(i => (IExchangeData)storage.get_Items((uint)i));

        /// <summary>
        /// SIDs are KWP2000 service ids: 49 (0x31) starts a routine, 52 (0x34) requests a download,
        /// 53 (0x35) an upload, 54 (0x36) carries transfer data and 17 (0x11) resets the unit.
        /// </summary>
        private static IEnumerable<CoKWP2000Packet> Requests(IExchangeStorage storage, byte sid) =>
            Items(storage).Select(i => (CoKWP2000Packet)i.Request).Where(r => r.SID == sid);

        private static string Hex(byte[] data, int start, int count) => BitConverter.ToString(data, start, count).Replace("-", "");

        private static byte[] Filled(int length, byte value) => Enumerable.Repeat(value, length).ToArray();

        /// <summary>Each erase as " start-end", each download as ":length".</summary>
        private static string Regions(IExchangeStorage storage) => string.Concat(Items(storage).Select(i => (CoKWP2000Packet)i.Request).Select(r =>
            r.SID == 49 && r.data[0] == 2 ? " " + Hex(r.data, 1, 3) + "-" + Hex(r.data, 4, 3) : r.SID == 52 ? ":" + Hex(r.data, 4, 3) : ""));

        [Fact]
        public void Me1797VariantsWriteTheirRegionsInOrder()
        {
            byte[] image = new byte[1048576];
            // In Regions form, an erase (49 with first byte 2) prints its start and end from data
            // bytes 1-3 and 4-6, and a download (52) prints its length from bytes 4-6.
            string threeRegions = " 000000-007FFF:008000 040000-0FFFFF:0C0000 020000-03FFFF:020000";
            Assert.Equal(new[] { threeRegions }, Write(ECUType.ME17_9_7_VAZ, image).Select(Regions));
            Assert.Equal(new[] { threeRegions }, Write(ECUType.ME17_9_7_UAZ_M_E3, image).Select(Regions));
            Assert.Equal(new[] { " 008000-013FFF:00B000 040000-0FFFFF:0C0000 000000-007FFF:008000 020000-03FFFF:020000" }, Write(ECUType.ME17_9_7_UAZ_ME_E3, image).Select(Regions));
            Assert.Equal(new[] { " 008000-013FFF:00C000", " 000000-007FFF:008000", " 040000-0FFFFF:0C0000", " 020000-03FFFF:020000" }, Write(ECUType.ME17_9_7_UAZ_M_ME_E4, image).Select(Regions));
        }

        [Fact]
        public void Me1797SplitsARegionInto240ByteTransfersAndChecksEachRegion()
        {
            byte[] image = new byte[1048576];
            new Random(1).NextBytes(image);
            // Index 1 is the 000000-007FFF region of 32768 bytes: 136 transfers of 240 bytes carry
            // 32640, and one of 128 bytes carries the rest.
            IExchangeStorage storage = Write(ECUType.ME17_9_7_UAZ_M_ME_E4, image)[1];
            Assert.Equal(Enumerable.Repeat(240, 136).Concat(new[] { 128 }), Requests(storage, 54).Select(r => r.data.Length));
            Assert.Equal(image.Take(32768), Requests(storage, 54).SelectMany(r => r.data));
            // The region check is the routine request whose first byte is 1; its bytes 7-10 hold
            // the region's CRC-32 with the most significant byte first.
            byte[] check = Requests(storage, 49).Single(r => r.data[0] == 1).data;
            Assert.Equal(EcuProtocol.VINCheckECUHelper.ComputeCrc32(image, 0, 32768).ToString("X8"), Hex(check, 7, 4));
        }

        [Fact]
        public void M797WritesTwoRegionsEachFollowedByItsCrc32Check()
        {
            byte[] image = new byte[0xD0000];
            new Random(2).NextBytes(image);
            IExchangeStorage storage = Write(ECUType.M7_9_7, image).Single();
            // One erase covers 0x000000-0x0CFFFF, but only two downloads follow, of 0x8000 and
            // 0xB8000 bytes, so 0x8000-0x17FFF is not written.
            Assert.Equal(" 000000-0CFFFF:008000:0B8000", Regions(storage));
            // Each check carries start, end and CRC-32 in data bytes 1-10; the second region ends
            // at 0x18000 + 0xB8000 = 0xD0000, the end of the image.
            Assert.Equal(new[] { "000000007FFF" + EcuProtocol.VINCheckECUHelper.ComputeCrc32(image, 0, 0x8000).ToString("X8"), "0180000CFFFF" + EcuProtocol.VINCheckECUHelper.ComputeCrc32(image, 0x18000, 0xB8000).ToString("X8") },
                Requests(storage, 0x31).Where(r => r.data[0] == 1).Select(r => Hex(r.data, 1, 10)));
            Assert.Equal(new[] { "7102", "7101", "7101" }, Items(storage).Where(i => ((CoKWP2000Packet)i.Request).SID == 0x31)
                .Select(i => (CoKWP2000Packet)i.Response).Select(r => r.SID.ToString("X2") + Hex(r.data, 0, r.data.Length)));
        }

        [Fact]
        public void AWriteQueuesIntoTheStoragesItAddsAndLeavesTheListedOnesAlone()
        {
            foreach (var unit in new[] { (ECUType.M7_9_7, 0xD0000), (ECUType.ME17_9_7_VAZ, 1048576), (ECUType.ME17_9_7_UAZ_M_ME_E4, 1048576), (ECUType.M7_9_8, 851968) })
            {
                // A storage that is already in the list must stay empty: the helper appends its
                // own storages after it and does not write into it.
                IExchangeStorage listed = new CoExchangeStorageClass();
                List<IExchangeStorage> storages = new List<IExchangeStorage> { listed };
                using (Window window = new Window())
                using (new User(DialogResult.No))
                    Assert.True(window.Helper(unit.Item1).GenerateWriteSequence(ref storages, new byte[unit.Item2], "image.bin"));
                Assert.Equal(0u, listed.count);
                Assert.All(storages.Skip(1), s => Assert.NotEqual(0u, s.count));
            }
        }

        [Fact]
        public void KnownVectorsOfBothCrcs()
        {
            byte[] vector = Encoding.ASCII.GetBytes("123456789");
            // 0xCBF43926 is the standard CRC-32 check value for "123456789".
            Assert.Equal(0xCBF43926u, EcuProtocol.VINCheckECUHelper.ComputeCrc32(vector, 0, 9));
            object builder = new Ecu.Protocol.EcuSequenceBuilder(ECUType.EMS3132);
            // With a start and final value of 0xFFFF, the 16-bit CRC gives 0x906E, the CRC-16/X-25
            // check value.
            Assert.Equal((ushort)0x906E, builder.Call("ComputeCrc", (ushort)0xFFFF, vector, 9, (ushort)0xFFFF));
            // A count of 10 runs past the 9-byte vector; the throw happens inside the reflected
            // call, so it arrives wrapped.
            Assert.Throws<System.Reflection.TargetInvocationException>(() => builder.Call("ComputeCrc", (ushort)0xFFFF, vector, 10, (ushort)0));
            Assert.Throws<Exception>(() => EcuProtocol.VINCheckECUHelper.ComputeCrc32(vector, 1, 9));
        }

        /// <summary>Each erase (SID 49) as " data", each frame (SID 52) as ":" block and address.</summary>
        private static string Blocks(IExchangeStorage storage) => string.Concat(Items(storage).Select(i => (CoKWP2000Packet)i.Request).Select(r =>
            r.SID == 49 ? " " + Hex(r.data, 0, r.data.Length) : r.SID == 52 ? ":" + Hex(r.data, 0, 4) : ""));

        [Fact]
        public void Ems3132WritesTheProgramAreaUnlessAnsweredYesAndSkipsEmptyChunks()
        {
            byte[] image = Filled(262144, 0xFF);
            image[32768 + 50] = 1;
            image[65536 + 480] = 2;
            using (User user = new User(DialogResult.No))
            {
                // Frames hold 48 bytes, and all-0xFF frames are skipped: 65536+480 = 0x0101E0
                // starts the only program frame sent, and 32768+50 falls in the frame at 32768+48
                // = 0x008030. The second storage also erases 8200 and 8201 and ends with a block
                // 83 frame.
                Assert.Equal(new[] { " 82:820101E0", " 81:81008030 8200 8201:83000000" }, Write(ECUType.EMS3132, image).Select(Blocks));
                Assert.Equal(new[] { "#4188" }, user.Messages);
            }
            using (new User(DialogResult.Yes))
                Assert.Equal(new[] { " 81:81008030 8200 8201:83000000" }, Write(ECUType.EMS3132, image).Select(Blocks));
        }

        [Fact]
        public void Ems3132SendsACalibrationImageIn48ByteFramesSealedByTheirChecksum()
        {
            IExchangeStorage storage = Write(ECUType.EMS3132, Filled(32752, 0x11)).Single();
            byte[][] frames = Requests(storage, 52).Select(r => r.data).ToArray();
            // 32752 bytes make 682 full frames of 48 and a last frame of 16; each frame is 7 bytes
            // longer than its data, and a final 55-byte frame follows.
            Assert.Equal(Enumerable.Repeat(55, 682).Concat(new[] { 23, 55 }), frames.Select(f => f.Length));
            object builder = new Ecu.Protocol.EcuSequenceBuilder(ECUType.EMS3132);
            ushort seed = (ushort)builder.Call("ComputeCrc", (ushort)0xFFFF, new byte[] { 52 }, 1, (ushort)0);
            // The CRC over the SID byte 52 alone, left unfinished with final value 0, seeds each
            // frame's CRC. That CRC runs over the frame without its last two bytes and is finished
            // with 0xFFFF; the two bytes hold it low byte first.
            Assert.All(frames, f => Assert.Equal((ushort)builder.Call("ComputeCrc", seed, f, f.Length - 2, (ushort)0xFFFF), (ushort)(f[f.Length - 2] | f[f.Length - 1] << 8)));
        }

        [Fact]
        public void Ems3132ReadsTheCalibrationAreaOnYesAndTheWholeUnitOnNoComparingTheEchoedHeaderOnly()
        {
            List<IExchangeStorage> storages;
            using (new User(DialogResult.Yes))
                Assert.True(Build(ECUType.EMS3132, null, out storages));
            IExchangeData[] reads = Items(storages.Single()).Where(i => ((CoKWP2000Packet)i.Request).SID == 53).ToArray();
            // Yes reads the calibration area in 48-byte uploads; 0x8000 + 341 × 48 = 0xBFF0, so
            // upload 341 asks for only 0x10 bytes and stops at 0xC000.
            Assert.Equal(683, reads.Length);
            Assert.Equal("8000BFF010", Hex(((CoKWP2000Packet)reads[341].Request).data, 0, 5));
            CoKWP2000Packet response = (CoKWP2000Packet)reads[0].Response;
            Assert.Equal("8000800030" + new string('0', 100), Hex(response.data, 0, 55));
            // The mask is 0xFF over the 5 echoed header bytes and 0 over the 50 that follow, so
            // only the header is compared and never the data read.
            Assert.Equal(Filled(5, 0xFF).Concat(new byte[50]), response.mask);

            using (new User(DialogResult.No))
                Assert.True(Build(ECUType.EMS3132, null, out storages));
            string[] addresses = Requests(storages.Single(), 53).Select(r => Hex(r.data, 1, 3)).ToArray();
            Assert.Equal(4779, addresses.Length);
            Assert.DoesNotContain("00FFF0", addresses);
            Assert.Contains("010000", addresses);
        }

        [Fact]
        public void M798WritesTheMiddleAreaOnYesAndAllFourAreasOnNo()
        {
            byte[] image = Filled(851968, 0xFF);
            image[100] = 0;
            IExchangeStorage storage;
            using (User user = new User(DialogResult.Yes))
            {
                storage = Write(ECUType.M7_9_8, image).Single();
                Assert.Equal(new[] { "#4188" }, user.Messages);
            }
            // Yes erases only area 0100 and sends 0x20000 bytes: 516 transfers of 254 carry 131064
            // and one of 8 carries the rest. The sequence ends with a reset, SID 17.
            Assert.Equal(new[] { "0100" }, Requests(storage, 49).Select(r => Hex(r.data, 0, 2)));
            Assert.Equal(Enumerable.Repeat(254, 516).Concat(new[] { 8 }), Requests(storage, 54).Select(r => r.data.Length));
            Assert.Equal(17, ((CoKWP2000Packet)Items(storage).Last().Request).SID);
            using (new User(DialogResult.No))
                storage = Write(ECUType.M7_9_8, image).Single();
            Assert.Equal(new[] { "0001", "0002", "0100", "0000" }, Requests(storage, 49).Select(r => Hex(r.data, 0, 2)));
        }

        [Fact]
        public void WrongImageSizesAreRefusedWithTheirMessageAndNothingQueued()
        {
            using (User user = new User())
            {
                // Sizes one short of those accepted (32752 for the EMS3132 calibration and 851968
                // for M7_9_8) are refused, as is 40000. Nothing is queued, and each refusal shows
                // its message.
                Assert.False(Build(ECUType.EMS3132, new byte[40000], out List<IExchangeStorage> ems));
                Assert.False(Build(ECUType.EMS3132, new byte[32751], out List<IExchangeStorage> calibration));
                Assert.False(Build(ECUType.M7_9_8, new byte[851967], out List<IExchangeStorage> m798));
                Assert.Empty(ems.Concat(calibration).Concat(m798));
                Assert.Equal(new[] { "#18484", "#18484", "#4044" }, user.Messages);
            }
        }

        [Fact]
        public void ResourceRegistrySpansFlagsAndRefusals()
        {
            // Calls on an unknown registry, entry or range throw, except GetFields, which returns
            // empty results.
            EcuCommunication.ResourceRegistry registry = new EcuCommunication.ResourceRegistry();
            registry.CreateRegistry("unit");
            Assert.Throws<Exception>(() => registry.CreateRegistry("unit"));
            Assert.Throws<Exception>(() => registry.ConfigureEntry("other", "cal", "cal.bin", true, true, ""));
            registry.ConfigureEntry("unit", "cal", "cal.bin", true, true, "Calibration");
            registry.ConfigureEntry("unit", "prog", "sub/prog.bin", false, false, "");
            registry.ReserveRange("unit", "cal", "size", 0, 0x20, 2, false);
            registry.ReserveExclusiveRange("unit", "cal", "head", 0, 0x10, 4);
            registry.ReserveRange("unit", "cal", "empty", 0, 0x40, 0, true);
            Assert.Throws<Exception>(() => registry.ReserveRange("unit", "missing", "size", 0, 0, 1, true));

            // The span runs from the lowest range start to the highest end: head starts at 0x10
            // and size ends at 0x20 + 2 = 0x22, giving 0x12. The zero-length range at 0x40 adds
            // nothing.
            registry.GetSpan("cal", out uint offset, out uint length);
            Assert.Equal(0x10u, offset);
            Assert.Equal(0x12u, length);
            Assert.Throws<Exception>(() => registry.GetSpanLength("prog"));

            bool labels = false;
            uint[] enabled = null;
            // Only cal, whose flags were set when it was configured, is collected along with its
            // label; enabled holds its index 0.
            Assert.Equal(new[] { "cal", "Calibration" }, registry.CollectNames(ref labels, ref enabled));
            Assert.True(labels);
            Assert.Equal(new[] { 0u }, enabled);

            Assert.Throws<Exception>(() => registry.SetFieldFlags(false, true));
            Assert.Throws<Exception>(() => registry.SetFlagForName("missing", true, false));
            Assert.Throws<Exception>(() => registry.SetRangeValue("cal", "missing", 1));
            Assert.Throws<Exception>(() => registry.EnableListed(new[] { "prog" }));
            registry.SetFlagForName("prog", true, false);
            registry.EnableListed(new[] { "cal" });
            registry.SetRangeValue("cal", "head", 7);

            registry.GetFields("unit", "/data/image.bin", out FileIndexModel.SegmentTable segments, out List<ExchangeModel.ScriptRegistry.EntryRecord> entries);
            Assert.Equal(new[] { "/data/cal.bin" }, entries.Select(e => e.ResolvedPath));
            Assert.Equal(7u, entries[0].Settings["head"].Position);
            // Segments hold the exclusive head range (0x10, 4 bytes) and the empty range at 0x40,
            // but not the size range.
            Assert.Equal(new[] { "10:4", "40:0" }, segments.Segments.Select(g => g.Start.ToString("X") + ":" + g.Length));
            registry.GetFields("other", "/data/image.bin", out segments, out entries);
            Assert.Empty(segments.Segments);
            Assert.Empty(entries);
        }
    }
}
