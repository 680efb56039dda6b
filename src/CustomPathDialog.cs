/*
 * Modal dialog that takes a file or folder path, typed in or picked with the standard file and
 * folder browsers, and turns it into a navigation item. The browse buttons only fill the text box.
 * The Add button or Enter passes the text to CustomNavigation.FromPath, and only a call that
 * returns without throwing is stored in SelectedItem and closes the dialog with OK. When it
 * throws, the exception's message appears in the red label and the dialog stays open. Cancel,
 * Escape or closing the window leave SelectedItem unset.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ValmeLia.Core;
using ValmeLia.UI;

namespace ValmeLia
{
    internal sealed class CustomPathDialog : Form
    {
        private readonly TextBox pathBox;
        /// <summary>
        /// Red error line under the hint text; a browse that returns a path empties it, and a
        /// failed AcceptPath fills it.
        /// </summary>
        private readonly Label message;

        /// <summary>
        /// Only a successful AcceptPath sets this, so callers should read it only after the dialog
        /// returns OK.
        /// </summary>
        public CustomNavigation.Item SelectedItem { get; private set; }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The theme call needs the native window handle, so it runs after the base class has
            // created it.
            ThemeColors.ApplyWindowTheme(Handle);
        }

        public CustomPathDialog()
        {
            Text = "Add navigation item";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            // Key preview lets the form see Enter and Escape before the focused text box does,
            // which the KeyDown handler below depends on.
            KeyPreview = true;
            ClientSize = new Size(ThemeColors.S(520), ThemeColors.S(190));
            BackColor = ThemeColors.CCard;
            ForeColor = ThemeColors.CText;
            Font = ThemeColors.F("Segoe UI", 9f, FontStyle.Regular);

            Label title = new Label { Text = "Enter the full path of a file or folder:", Left = ThemeColors.S(16), Top = ThemeColors.S(14), Width = ThemeColors.S(488), Height = ThemeColors.S(22), ForeColor = ThemeColors.CText };
            pathBox = new TextBox { Left = ThemeColors.S(16), Top = ThemeColors.S(39), Width = ThemeColors.S(488), Height = ThemeColors.S(28), BackColor = ThemeColors.CTile, ForeColor = ThemeColors.CText, BorderStyle = BorderStyle.FixedSingle };
            Label detail = new Label { Text = "Files appear as a folder containing a shortcut. Click Apply to update Explorer.", Left = ThemeColors.S(16), Top = ThemeColors.S(72), Width = ThemeColors.S(488), Height = ThemeColors.S(29), ForeColor = ThemeColors.CSub };
            message = new Label { Left = ThemeColors.S(16), Top = ThemeColors.S(101), Width = ThemeColors.S(488), Height = ThemeColors.S(32), ForeColor = ThemeColors.CRed };

            Controls.Add(title); Controls.Add(pathBox); Controls.Add(detail); Controls.Add(message);

            PillButton browseFile = new PillButton("Browse file", false, 98) { Left = ThemeColors.S(16), Top = ThemeColors.S(142) };
            PillButton browseFolder = new PillButton("Browse folder", false, 108) { Left = ThemeColors.S(121), Top = ThemeColors.S(142) };
            PillButton accept = new PillButton("Add", true, 78) { Left = ThemeColors.S(342), Top = ThemeColors.S(142) };
            PillButton cancel = new PillButton("Cancel", false, 78) { Left = ThemeColors.S(426), Top = ThemeColors.S(142) };
            Controls.Add(browseFile); Controls.Add(browseFolder); Controls.Add(accept); Controls.Add(cancel);

            browseFile.Click += (s, e) => BrowseFile();
            browseFolder.Click += (s, e) => BrowseFolder();
            accept.Click += (s, e) => AcceptPath();
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            KeyDown += (s, e) => {
                // SuppressKeyPress keeps the Enter from also reaching the text box once the form
                // has handled it.
                if (e.KeyCode == Keys.Return) { AcceptPath(); e.Handled = true; e.SuppressKeyPress = true; }
                else if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); e.Handled = true; }
            };
            // Focus is set once the form is visible, because a control can't take focus before it
            // is shown.
            Shown += (s, e) => pathBox.Focus();
        }

        private void BrowseFile()
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Title = "Choose a file", CheckFileExists = true, Filter = "All files (*.*)|*.*" })
            {
                // Cancelling the browser leaves the current text and any error message as they
                // were.
                if (dialog.ShowDialog(this) == DialogResult.OK) { pathBox.Text = dialog.FileName; message.Text = string.Empty; }
            }
        }

        private void BrowseFolder()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Choose a folder", ShowNewFolderButton = false })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK) { pathBox.Text = dialog.SelectedPath; message.Text = string.Empty; }
            }
        }

        private void AcceptPath()
        {
            try
            {
                // Validation is left to FromPath: any exception it throws lands in the catch below
                // instead of closing the dialog.
                SelectedItem = CustomNavigation.FromPath(pathBox.Text);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // The message is shown as is, and focus goes back to the box so the path can be
                // edited and tried again.
                message.Text = ex.Message;
                pathBox.Focus();
            }
        }
    }
}
