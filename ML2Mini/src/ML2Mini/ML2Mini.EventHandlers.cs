/*
 * Handles the main form's events and keeps its controls, saved settings and help browser in step
 * with the device the user selects. Choosing a combo box item enables the connect, browse and
 * export buttons according to what the chosen ECU type supports. The same choice is saved to user
 * settings and, if the browser panel is open, shown as a help page. The combo box is owner-drawn,
 * with each item indented by its depth and styled by whether it can be chosen. The status link,
 * the Enter and Escape keys and the browser toggle drive connecting, disconnecting and resizing
 * the form, and projects can be written out as one XML document.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using CarAPIUtilities;
using CarExchangeStorageLib;
using ECUConfiguratorLib;

namespace ML2Mini
{
	public partial class ML2Mini : Form
	{
		/// <summary>
		/// Builds the output on a template document from the string table; if that template fails
		/// to parse, no file is written and no error is raised.
		/// </summary>
		private void ExportToXml(ref List<IExchangeStorage> projects, string fileName)
		{
			MSXML2.IXMLDOMDocument xmlDoc = new MSXML2.DOMDocumentClass();
			if (xmlDoc.loadXML(MessageStrings.StringTable.GetString(13918)))
			{
				MSXML2.IXMLDOMNode root = (MSXML2.IXMLDOMNode)xmlDoc.documentElement;
				foreach (IExchangeStorage project in projects)
				{
					// Each project contributes one node from its own GetXML; it is cast to the MSXML
					// node type before being appended under the template's root element.
					CarExchangeStorageLib.IXMLDOMNode output = (CarExchangeStorageLib.IXMLDOMNode)project.GetXML();
					root.appendChild((MSXML2.IXMLDOMNode)output);
				}
				xmlDoc.save(fileName);
			}
		}

		private void OnCheckBoxChanged(object sender, EventArgs e)
		{
			this.TopMost = ((CheckBox)sender).Checked;
		}

		private void OnStatusLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// A right click always opens the dialog as if a device were connected and never
			// rebuilds the list afterwards.
			if (e.Button == MouseButtons.Right)
			{
				Service rightClickService = new Service(true, connectionControl);
				rightClickService.ShowDialog();
				return;
			}
			// The connection state is read before the dialog opens. So if the form started
			// disconnected, the list is rebuilt and the device re-initialized after the dialog
			// closes, whatever happened in it.
			bool connected = carApi.IsConnected;
			Service service = new Service(connected, connectionControl);
			service.ShowDialog();
			if (!connected)
			{
				this.PopulateEcuList();
				this.InitializeDevice();
			}
		}

		private void OnComboBoxDrawItem(object sender, DrawItemEventArgs e)
		{
			// An index of -1 comes with no item to draw, so nothing is painted.
			if (e.Index >= 0)
			{
				ComboBox comboBox = (ComboBox)sender;
				ComboBoxItem item = (ComboBoxItem)comboBox.Items[e.Index];
				Font font = comboBox.Font;
				Font itemFont;
				Brush brush;
				// Selectable items draw normally, group headers draw bold, and other unselectable
				// items draw grayed.
				if (item.IsSelectable)
				{
					brush = SystemBrushes.ControlText;
					itemFont = new Font(font, FontStyle.Regular);
				}
				else if (item.GroupItem)
				{
					brush = SystemBrushes.ControlText;
					itemFont = new Font(font, FontStyle.Bold);
				}
				else
				{
					brush = SystemBrushes.GrayText;
					itemFont = new Font(font, FontStyle.Regular);
				}
				e.DrawBackground();
				float indent = 0f;
				ComboBoxItem parent = item.Parent;
				// Each ancestor adds 15 pixels, so an item with a parent and a grandparent starts
				// 30 pixels in.
				while (parent != null)
				{
					indent += 15f;
					parent = parent.Parent;
				}
				e.Graphics.DrawString(item.ToString(), itemFont, brush, new RectangleF(e.Bounds.X + indent, e.Bounds.Y, e.Bounds.Width - indent, e.Bounds.Height));
				// The font is created for every draw and disposed at once.
				itemFont.Dispose();
				e.DrawFocusRectangle();
			}
		}

		private void OnDeviceSelectionChanged(object sender, EventArgs e)
		{
			ComboBoxItem cbItem = (ComboBoxItem)((ComboBox)sender).SelectedItem;
			if (cbItem != null && cbItem.IsSelectable)
			{
				this.connectButton.Enabled = true;
				ECUHelper helper = this.CreateEcuHelper((ECUHelper.ECUType)cbItem.Value);
				// If no helper is returned, the browse and export buttons keep their previous
				// state, though connect is still enabled.
				if (helper != null)
				{
					// Both buttons start disabled, then a Write function enables browse and a Read
					// function enables export.
					this.browseButton.Enabled = false;
					this.exportButton.Enabled = false;
					ECUHelper.ECUFunctions[] functions = helper.GetFunctions();
					int i = 0;
					while (i < functions.Length)
					{
						ECUHelper.ECUFunctions function = functions[i];
						if (function == ECUHelper.ECUFunctions.Write)
						{
							this.browseButton.Enabled = true;
						}
						else if (function == ECUHelper.ECUFunctions.Read)
						{
							this.exportButton.Enabled = true;
						}
						i++;
					}
				}
			}
			else
			{
				this.connectButton.Enabled = false;
				this.browseButton.Enabled = false;
				this.exportButton.Enabled = false;
			}
			// Runs for non-selectable items too; a cleared selection keeps the page and the saved
			// choice.
			if (cbItem != null)
			{
				this.ShowItemPage(cbItem);
				this.ApplySelectedItem(cbItem);
			}
		}

		private void OnLoadAsync(object sender, EventArgs e)
		{
			ComboSelectionHandler handler = new ComboSelectionHandler();
			handler.sender = sender;
			// The reset is queued with BeginInvoke so it runs after the current load message
			// finishes.
			this.BeginInvoke(new Action(handler.ResetSelection));
		}

		private void OnComboKeyPress(object sender, KeyPressEventArgs e)
		{
			if (this.itemComboBox.SelectedItem == null)
			{
				return;
			}
			char key = e.KeyChar;
			// Enter connects to the selected ECU type only when not yet connected, and Escape
			// disconnects only when connected. Both then move focus to the connect button.
			if (key == '\r')
			{
				if (!carApi.IsConnected)
				{
					this.ConnectDevice((ECUHelper.ECUType)((ComboBoxItem)this.itemComboBox.SelectedItem).Value);
				}
				this.connectButton.Focus();
			}
			else if (key == (char)Keys.Escape)
			{
				if (carApi.IsConnected)
				{
					this.Disconnect();
				}
				this.connectButton.Focus();
			}
		}

		private void OnBrowserToggleClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			this.UpdateBrowserLayout(!this.previewBrowser.Visible);
		}

		private void UpdateBrowserLayout(bool show)
		{
			if (show)
			{
				// Visible must be set before ShowItemPage, which does nothing while the browser is
				// hidden.
				this.previewBrowser.Visible = true;
				this.Size = new Size(700, 800);
				if (this.itemComboBox.SelectedItem != null)
				{
					ComboBoxItem item = (ComboBoxItem)this.itemComboBox.SelectedItem;
					this.ShowItemPage(item);
				}
				this.ExportEntries();
				this.websiteLinkLabel.Text = MessageStrings.StringTable.GetString(13938);
			}
			else
			{
				this.previewBrowser.Visible = false;
				this.Size = new Size(300, 165);
				this.websiteLinkLabel.Text = MessageStrings.StringTable.GetString(13976);
			}
		}

		private void ShowItemPage(ComboBoxItem item)
		{
			if (!this.previewBrowser.Visible)
			{
				return;
			}
			// The pattern is filled with the absolute path of a folder under the executable's
			// directory and the item's help path.
			string url = string.Format(MessageStrings.StringTable.GetString(14000), Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), MessageStrings.StringTable.GetString(14032))), item.HelpPath);
			// Navigation is skipped when the browser already shows this URL, so the page is not
			// reloaded.
			if (this.previewBrowser.Url == null || this.previewBrowser.Url.ToString() != url)
			{
				this.previewBrowser.Navigate(url);
				// Pumps messages until loading completes, so callers such as SetElementValue find
				// a loaded document; other queued UI events run during this wait.
				while (this.previewBrowser.ReadyState != WebBrowserReadyState.Complete)
				{
					Application.DoEvents();
				}
			}
		}

		private void SetElementValue(string value)
		{
			if (this.previewBrowser.Document == null)
			{
				return;
			}
			HtmlElement element = this.previewBrowser.Document.GetElementById(MessageStrings.StringTable.GetString(14130));
			// A page without the element is silently ignored.
			if (element != null)
			{
				element.InnerText = value;
			}
		}

		private void ApplySelectedItem(object item)
		{
			// Every call writes the settings to disk at once.
			Properties.Settings.Default.SelectedEcu = (int)((ComboBoxItem)item).Value;
			Properties.Settings.Default.Save();
		}

		private void SelectMatchingItem()
		{
			int selectedEcu = Properties.Settings.Default.SelectedEcu;
			// Selects the first item whose value matches the saved one; if none matches, the
			// selection is left unchanged.
			foreach (object item in this.itemComboBox.Items)
			{
				if ((int)((ComboBoxItem)item).Value == selectedEcu)
				{
					this.itemComboBox.SelectedItem = item;
					break;
				}
			}
		}

		private void OnElapsedTick(object sender, EventArgs e)
		{
			TimeSpan elapsed = this.stopwatch.Elapsed;
			// TimeSpan.Hours runs 0–23, so whole days are dropped; 25 hours shows as 1.
			this.elapsedLabel.Text = string.Format(MessageStrings.StringTable.GetString(14144), elapsed.Hours, elapsed.Minutes, elapsed.Seconds);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
