/*
 * Wires a MainForm and a LogicPerformance together: each logic event is routed to the form method
 * that shows progress, status or the merge list, or closes the program, and the form's merge
 * button runs the logic's merge and save.
 */
namespace XMLMerge
{
    public class Connector
    {
        private MainForm form;
        private LogicPerformance logic;

        public Connector(MainForm form, LogicPerformance logic)
        {
            this.form = form;
            this.logic = logic;

            logic.onSendInfo += form.AddNode;
            logic.onSetBarSettings += form.ProgressBarSetSettings;
            logic.onStep += form.ProgressPerformStep;
            logic.onSendStatus += form.SetStatus;
            logic.onGetContainer += form.GetMergeList;
            logic.onCloseProgram += form.CloseAndExit;

            form.onMergeButtonClick += logic.MergeAndSave;

            // The form holds its connector, so the connector lives as long as the form does.
            form.Tag = this;
        }

        /// <summary>
        /// Detaches each handler attached in the constructor, one for one, when the connector is
        /// finalized.
        /// </summary>
        ~Connector()
        {
            logic.onSendInfo -= form.AddNode;
            logic.onSetBarSettings -= form.ProgressBarSetSettings;
            logic.onStep -= form.ProgressPerformStep;
            logic.onSendStatus -= form.SetStatus;
            logic.onGetContainer -= form.GetMergeList;
            logic.onCloseProgram -= form.CloseAndExit;

            form.onMergeButtonClick -= logic.MergeAndSave;
        }
    }
}
