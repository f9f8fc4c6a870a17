/*
 * Stores the data behind one combo-box entry of the form in private fields, most of them read and
 * written through get/set properties that do no checking, so any value, null included, is kept as
 * given.
 */
using MSXML2;
using System.Windows.Forms;

namespace ML2Mini
{
	public partial class ML2Mini : Form
	{
		public partial class ComboBoxItem
		{
			private string text;
			private object value;
			private string helpPath;
			private ushort licenseIndex;
			private bool available;
			private bool permanentlyAvailable;
			private ComboBoxItem parent;
			private bool isGroupItem;

			public string Text
			{
				get { return text; }
				set { text = value; }
			}

			public object Value
			{
				get { return this.value; }
				// The field needs the this prefix here because inside a setter the bare name value
				// means the incoming argument, not the field.
				set { this.value = value; }
			}

			public string HelpPath
			{
				get { return helpPath; }
				set { helpPath = value; }
			}

			public ushort LicenseIndex
			{
				get { return licenseIndex; }
				set { licenseIndex = value; }
			}

			public bool Available
			{
				get { return available; }
				set { available = value; }
			}

			public bool PermanentlyAvailable
			{
				get { return permanentlyAvailable; }
				set { permanentlyAvailable = value; }
			}

			public ComboBoxItem Parent
			{
				get { return parent; }
				set { parent = value; }
			}
		}
	}
}
