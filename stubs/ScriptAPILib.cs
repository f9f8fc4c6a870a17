// Stand-in for the script library: the check-list dialog and the script host. Only the members
// the flasher calls.
using System.Linq;
using System.Windows.Forms;

namespace ScriptAPILib
{
    public interface IScriptHost
    {
        object Evaluate(string expression, double value);
    }

    public interface IScriptUtilities
    {
        object ShowCheckList(string title, string caption, object columnWidths, object names, object checkedIndices, bool multiSelect, string okText);
    }

    public interface CoScriptUtilities : IScriptUtilities
    {
    }

    public class CoScriptUtilitiesClass : CoScriptUtilities
    {
        /// <summary>
        /// Names come in key and label pairs; each pair is one line, shown by its label where it
        /// has one. OK gives the ticked keys joined by '|', Cancel gives "".
        /// </summary>
        public object ShowCheckList(string title, string caption, object columnWidths, object names, object checkedIndices, bool multiSelect, string okText)
        {
            string[] pairs = (string[])names;
            CheckedListBox list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, Name = "checkList" };
            for (int i = 0; i + 1 < pairs.Length; i += 2)
                list.Items.Add(pairs[i + 1].Length > 0 ? pairs[i + 1] : pairs[i]);
            foreach (uint index in (uint[])checkedIndices ?? new uint[0])
                list.SetItemChecked((int)index, true);
            Button ok = new Button { Text = okText, DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
            using (Form form = new Form { Text = title, AcceptButton = ok, CancelButton = cancel })
            {
                form.Controls.Add(list);
                form.Controls.Add(new Label { Text = caption, Dock = DockStyle.Top });
                form.Controls.Add(ok);
                form.Controls.Add(cancel);
                if (form.ShowDialog() != DialogResult.OK)
                    return "";
                return string.Join("|", list.CheckedIndices.Cast<int>().Select(i => pairs[2 * i]));
            }
        }
    }
}
