/*
 * Nested helper types for the form: a combo box entry whose selectability depends on its
 * availability and group-header status, and small holders whose fields are filled in before a
 * single method forwards them to the owning form's connection-state, step-progress or completion
 * handler. Each holder's owner must be set before its method runs.
 */
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using CarAPILib;
using CarExchangeStorageLib;
using DiscoAPILib;
using ECUConfiguratorLib;
using ScriptAPILib;
using ServiceAPILib;

namespace ML2Mini
{
	public partial class ML2Mini : Form
	{
		public partial class ComboBoxItem
		{
			public bool GroupItem
			{
				[MethodImpl(MethodImplOptions.NoInlining)]
				get
				{
					return isGroupItem;
				}
				[MethodImpl(MethodImplOptions.NoInlining)]
				set
				{
					isGroupItem = value;
				}
			}

			/// <summary>
			/// Only an available entry that is no group header can be chosen.
			/// </summary>
			public bool IsSelectable
			{
				get { return Available && !GroupItem; }
			}

			public bool IsHidden { get; set; }

			[MethodImpl(MethodImplOptions.NoInlining)]
			public ComboBoxItem(string text, object value, ushort licenseIndex, bool available, string helpPath, ComboBoxItem parent)
			{
				Text = text;
				Value = value;
				HelpPath = helpPath;
				LicenseIndex = licenseIndex;
				// Available starts false whatever the available argument says; that argument is
				// stored as PermanentlyAvailable instead, so a new item is not selectable until
				// Available is set to true.
				Available = false;
				PermanentlyAvailable = available;
				Parent = parent;
				GroupItem = false;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public override string ToString()
			{
				return Text;
			}
		}

		private sealed class ConnectionProgress
		{
			public ML2Mini owner;
			public ConnectionState connectionState;
			public double progress;

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void Report()
			{
				owner.OnConnectionStateChanged(connectionState, progress);
			}
		}

		private sealed class StepProgressCallback
		{
			public ML2Mini owner;
			public uint currentStepIndex;
			public uint sequenceSize;

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void ReportStep()
			{
				owner.UpdateProgressDisplay(currentStepIndex, sequenceSize);
			}
		}

		private sealed class CompletionCallback
		{
			public ML2Mini owner;
			public bool succeeded;

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void NotifyCompleted()
			{
				owner.HandleSequenceRun(succeeded);
			}
		}

		private sealed class ComboSelectionHandler
		{
			public object sender;

			/// <summary>
			/// Select(0, 0) puts the caret at the start with no text highlighted; sender must be a
			/// ComboBox or the cast throws.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void ResetSelection()
			{
				((ComboBox)sender).Select(0, 0);
			}
		}

		/// <summary>
		/// Pairs a response parameter with an arbitrary tag object.
		/// </summary>
		private struct DataEntry
		{
			public CoResponseParameter Response;

			public object Tag;
		}
	}
}
