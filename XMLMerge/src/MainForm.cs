/*
 * Shows one merge choice per line and reports back what the user picked. The owning code
 * subscribes to onMergeButtonClick, adds entries with AddNode, and drives the progress bar and
 * status text while it works. When Merge is pressed, the handler reads the choices through
 * GetMergeList and can end with CloseAndExit. All of these touch controls, so they belong on the
 * UI thread.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace XMLMerge
{
    /// <summary>
    /// Lists the entries that differ between the two set lists, each with a check box; the ticked
    /// ones keep their UserDefined sets when Merge is pressed.
    /// </summary>
    public class MainForm : Form
    {
        public delegate void MergeButtonClick();
        /// <summary>
        /// The event has no arguments; a handler reads the ticked entries through GetMergeList.
        /// </summary>
        public event MergeButtonClick onMergeButtonClick;

        private CheckedListBox entryListBox;
        private ProgressBar progressBar;
        private Label statusLabel;
        private Button mergeButton;

        public MainForm()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.entryListBox = new CheckedListBox();
            this.progressBar = new ProgressBar();
            this.statusLabel = new Label();
            this.mergeButton = new Button();
            this.SuspendLayout();
            this.entryListBox.CheckOnClick = true;
            this.entryListBox.Dock = DockStyle.Fill;
            this.entryListBox.Name = "entryListBox";
            this.progressBar.Dock = DockStyle.Bottom;
            this.progressBar.Name = "progressBar";
            this.statusLabel.Dock = DockStyle.Bottom;
            this.statusLabel.Name = "statusLabel";
            this.mergeButton.Dock = DockStyle.Bottom;
            this.mergeButton.Name = "mergeButton";
            this.mergeButton.Text = "Объединить";
            this.mergeButton.Click += new EventHandler(this.OnMergeClick);
            this.ClientSize = new System.Drawing.Size(480, 360);
            this.Controls.Add(this.entryListBox);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.statusLabel);
            this.Controls.Add(this.mergeButton);
            this.Name = "MainForm";
            this.Text = "Объединение наборов параметров";
            this.ResumeLayout(false);
        }

        private void OnMergeClick(object sender, EventArgs e)
        {
            try
            {
                // An exception from the handler is shown as a message box and the form stays open,
                // instead of reaching WinForms' unhandled-exception handling.
                if (onMergeButtonClick != null)
                    onMergeButtonClick();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// A differing entry is added ticked, so its UserDefined sets are kept unless the user
        /// unticks it.
        /// </summary>
        public void AddNode(string str)
        {
            entryListBox.Items.Add(str, true);
        }

        /// <summary>
        /// Value is set last, so it is checked against the new range; a val outside min to max
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public void ProgressBarSetSettings(int max, bool overload, int step = 1, int min = 0, int val = 0)
        {
            progressBar.Minimum = min;
            progressBar.Maximum = max;
            progressBar.Step = step;
            progressBar.Value = val;
        }

        public void ProgressPerformStep()
        {
            // Adds Step to Value; WinForms stops it at Maximum.
            progressBar.PerformStep();
        }

        public void SetStatus(string str)
        {
            statusLabel.Text = str;
        }

        public List<MergeContainer> GetMergeList()
        {
            List<MergeContainer> list = new List<MergeContainer>();
            // Items keep the order AddNode added them, since the list is not sorted, so the
            // returned list keeps that order. Each text is paired with the check state at the same
            // index.
            for (int i = 0; i < entryListBox.Items.Count; i++)
                list.Add(new MergeContainer((string)entryListBox.Items[i], entryListBox.GetItemChecked(i)));
            return list;
        }

        public void CloseAndExit()
        {
            Close();
        }
    }
}
