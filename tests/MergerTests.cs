/*
 * Runs the XML set-list merger on temporary lists and checks the files it leaves behind. The tests
 * cover which differing entries it offers, how ticked entries keep their user sets, the backup of
 * the current list and the removal of the new one. Run starts the program through its entry point
 * with the two paths, and the User passed in handles every window that opens. Each test works in
 * its own temporary folder, which Dispose deletes.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    public class MergerTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets a fresh folder named by a
        /// new Guid.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "merge-" + Guid.NewGuid())).FullName;
        private string Current => Path.Combine(dir, "list.xml");
        private string New => Path.Combine(dir, "new.xml");

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>Writes a set list; each entry is (Type, Unit, set types, set values).</summary>
        private static void Write(string path, params (string type, string unit, string sets)[] entries)
        {
            // Each sets string is split on commas into Type=Value pairs, so
            // "Default=800,UserDefined=850" becomes two Set elements.
            new XDocument(new XElement("SetList", entries.Select(e => new XElement("Parameter",
                new XAttribute("Type", e.type), new XAttribute("Unit", e.unit),
                new XElement("SetList", e.sets.Split(',').Select(s => new XElement("Set", new XAttribute("Type", s.Split('=')[0]), new XAttribute("Value", s.Split('=')[1])))))))).Save(path);
        }

        /// <summary>Runs the merger as it is started; step acts on its window.</summary>
        private static User Run(string current, string next, User user)
        {
            // Disposing the User after the entry point returns ends its window handling; the
            // caller still reads its messages afterwards.
            using (user)
                typeof(XMLMerge.MainForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { current, next } });
            return user;
        }

        private static bool Close(Form form)
        {
            form.Close();
            return true;
        }

        private static XElement Entry(string path, string type) =>
            XDocument.Load(path).Root.Elements().Single(e => e.Attribute("Type").Value == type);

        private static string Sets(XElement entry) =>
            string.Join(",", entry.Element("SetList").Elements().Select(s => s.Attribute("Type").Value + "=" + s.Attribute("Value").Value));

        private string[] MergeTicking(params string[] ticked)
        {
            string[] listed = null;
            Run(Current, New, new User(form =>
            {
                CheckedListBox list = (CheckedListBox)form.Controls["entryListBox"];
                // The offered entries are captured before ticking, so the caller sees which
                // differing entries the merger listed.
                listed = list.Items.Cast<string>().ToArray();
                for (int i = 0; i < list.Items.Count; i++)
                    list.SetItemChecked(i, ticked.Contains(listed[i]));
                ((Button)form.Controls["mergeButton"]).PerformClick();
                return Close(form);
            }));
            return listed;
        }

        [Fact]
        public void MergeKeepsUserSetsOfTickedEntriesAndBacksUpTheCurrentList()
        {
            Write(Current, (@"E\Idle", "rpm", "Default=800,UserDefined=850"), (@"E\Fuel", "l", "Default=5,UserDefined=6"), (@"E\Fan", "C", "Default=95"));
            Write(New, (@"E\Idle", "1/min", "Default=780"), (@"E\Fuel", "litre", "Default=4"), (@"E\Fan", "C", "Default=95"));

            string[] listed = MergeTicking(@"E\Idle");

            // Fan is the same in both lists and is not offered.
            Assert.Equal(new[] { @"E\Idle", @"E\Fuel" }, listed);
            Assert.Equal("1/min", Entry(Current, @"E\Idle").Attribute("Unit").Value);
            // The ticked entry takes the new unit but keeps only its UserDefined set.
            Assert.Equal("UserDefined=850", Sets(Entry(Current, @"E\Idle")));
            Assert.Equal("litre", Entry(Current, @"E\Fuel").Attribute("Unit").Value);
            // The unticked entry is replaced by the new one, including its sets.
            Assert.Equal("Default=4", Sets(Entry(Current, @"E\Fuel")));
            Assert.Equal("Default=95", Sets(Entry(Current, @"E\Fan")));
            Assert.False(File.Exists(New));
            string backup = Directory.GetFiles(dir, "list.xml_*.xml").Single();
            // The backup holds the list as it was before the merge, with its second set still
            // UserDefined=850.
            Assert.Equal("UserDefined=850", Sets(Entry(backup, @"E\Idle")).Split(',')[1]);
        }

        /// <summary>
        /// NoInlining keeps the connector's only reference inside Connect's own frame. After
        /// Connect returns, nothing in the test holds the connector, so GC.Collect could reclaim it
        /// unless the objects it joins keep it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Connect(XMLMerge.MainForm form, XMLMerge.LogicPerformance logic) => new XMLMerge.Connector(form, logic);

        [Fact]
        public void AConnectorThatNoOneHoldsStillJoinsTheWindowToTheMerge()
        {
            Write(Current, (@"E\Idle", "rpm", "Default=800,UserDefined=850"));
            Write(New, (@"E\Idle", "1/min", "Default=780"));
            using (XMLMerge.MainForm form = new XMLMerge.MainForm())
            {
                XMLMerge.LogicPerformance logic = new XMLMerge.LogicPerformance(Current, New);
                Connect(form, logic);
                GC.Collect();
                GC.WaitForPendingFinalizers();
                form.Show();
                logic.Run();
                ((Button)form.Controls["mergeButton"]).PerformClick();
            }
            // The click still merged after the collection, so the joining of window and merge
            // outlived the test's reference.
            Assert.Equal("UserDefined=850", Sets(Entry(Current, @"E\Idle")));
        }

        [Fact]
        public void OldFormatMatchesTheTypeAfterTheLastBackslash()
        {
            // Current entries carry bare names; each is matched to the new type whose part after
            // the last backslash equals it.
            Write(Current, ("Idle", "rpm", "Default=800,UserDefined=850"), ("Fan", "C", "Default=95"));
            Write(New, (@"E\Idle", "1/min", "Default=780"), (@"E\Fan", "C", "Default=95"));

            string[] listed = MergeTicking(@"E\Idle");

            Assert.Equal(new[] { @"E\Idle" }, listed);
            Assert.Equal("UserDefined=850", Sets(Entry(Current, @"E\Idle")));
        }

        [Fact]
        public void WhenNothingDiffersTheNewListReplacesTheCurrentOneAndTheProgramCloses()
        {
            Write(Current, (@"E\Fan", "C", "Default=95"));
            Write(New, (@"E\Fan", "C", "Default=95"), (@"E\Idle", "rpm", "Default=780"));

            // The merger finishes without showing any message: Idle is taken from the new list,
            // and one backup is kept.
            User user = Run(Current, New, new User());

            Assert.Empty(user.Messages);
            Assert.Equal(2, XDocument.Load(Current).Root.Elements().Count());
            Assert.False(File.Exists(New));
            Assert.Single(Directory.GetFiles(dir, "list.xml_*.xml"));
        }

        [Fact]
        public void AnUnreadableListShowsTheLoadError()
        {
            File.WriteAllText(Current, "<SetList>");
            Write(New, (@"E\Fan", "C", "Default=95"));

            User user = null;
            // The callback closes the window once the load error is recorded. user is assigned
            // while the argument is evaluated, before Run can invoke the callback.
            Run(Current, New, user = new User(form => user.Messages.Count > 0 && Close(form)));

            Assert.Equal(new[] { "Ошибка загрузки файлов" }, user.Messages);
            // A failed load leaves both files untouched.
            Assert.True(File.Exists(New));
            Assert.Equal("<SetList>", File.ReadAllText(Current));
        }
    }
}
