/*
 * Shows uninstaller prompts either as the standard Windows message box or, when the saved theme is
 * Classic, as a borderless dark dialog built in code. CreateClassic only builds the form, and Show
 * displays it modally and disposes it afterwards. The Classic dialog lays out Yes/No prompts with
 * two buttons and gives every other button set a single × button.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PoE2Tool.UI.Theming;

namespace PoE2Tool.Uninstall;

internal static class UninstallMessageBox
{
    public static DialogResult Show(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
    {
        // The preference is queried on every call. Any theme other than Classic, Legacy included,
        // falls back to MessageBox.Show with all arguments passed through.
        if (ThemePreference.Load() != ApplicationTheme.Classic)
        {
            return MessageBox.Show(message, title, buttons, icon, defaultButton);
        }

        // The icon and default button are not used on this path.
        using var dialog = CreateClassic(message, title, buttons);
        return dialog.ShowDialog();
    }

    internal static Form CreateClassic(string message, string title, MessageBoxButtons buttons)
    {
        var form = new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.CenterScreen,
            ClientSize = new Size(540, 280),
            BackColor = Color.FromArgb(17, 16, 14),
            ForeColor = Color.FromArgb(244, 238, 228),
            Font = new Font("Segoe UI", 9.75f),
            Padding = new Padding(24),
            ShowInTaskbar = false
        };
        var heading = new Label { Text = title, Dock = DockStyle.Top, Height = 48, Font = new Font("Georgia", 16f), ForeColor = Color.FromArgb(240, 210, 138), TextAlign = ContentAlignment.MiddleLeft };
        // Pressing the left button on the heading hands a native window drag to Windows, since
        // this borderless form has no title bar to drag.
        heading.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(form.Handle, 0xA1, (IntPtr)0x2, IntPtr.Zero); } };
        // The × returns No for Yes/No prompts and OK otherwise, so dismissing the dialog can never
        // yield Yes.
        var close = new Button { Text = "×", Size = new Size(30, 28), Location = new Point(498, 8), FlatStyle = FlatStyle.Flat, BackColor = form.BackColor, ForeColor = Color.FromArgb(240, 210, 138), TabStop = false, DialogResult = buttons == MessageBoxButtons.YesNo ? DialogResult.No : DialogResult.OK };
        close.FlatAppearance.BorderSize = 0;
        // ShowDialog resets DialogResult, so Alt+F4 would yield Cancel; closing maps it to the ×
        // button's result.
        form.FormClosing += (_, _) => { if (form.DialogResult == DialogResult.Cancel) form.DialogResult = close.DialogResult; };
        form.Controls.Add(close);
        // A scrollbar appears only beyond 350 characters or more than seven line breaks; a
        // 200-character message with three newlines shows none.
        var body = new TextBox { Text = message, Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = form.BackColor, ForeColor = form.ForeColor, ScrollBars = message.Length <= 350 && message.Count(c => c == '\n') <= 7 ? ScrollBars.None : ScrollBars.Vertical, TabStop = false };
        var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, BackColor = form.BackColor };

        Button AddDialogButton(string text, DialogResult result, bool primary)
        {
            var button = new Button
            {
                Text = text,
                DialogResult = result,
                Size = new Size(110, 34),
                Margin = new Padding(8, 0, 0, 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? Color.FromArgb(201, 154, 69) : Color.FromArgb(26, 23, 18),
                ForeColor = primary ? Color.FromArgb(26, 20, 11) : form.ForeColor
            };
            button.FlatAppearance.BorderColor = Color.FromArgb(138, 106, 53);
            footer.Controls.Add(button);
            return button;
        }

        // No is added first, so with right-to-left flow it sits at the far right with Yes to its
        // left. Enter and Escape both choose No, so neither key answers Yes.
        if (buttons == MessageBoxButtons.YesNo)
        {
            var no = AddDialogButton("No", DialogResult.No, false);
            AddDialogButton("Yes", DialogResult.Yes, true);
            form.AcceptButton = no;
            form.CancelButton = no;
        }
        else
        {
            // Every other button set hides the footer and leaves the × as the only button, which
            // both Enter and Escape trigger.
            footer.Visible = false;
            form.AcceptButton = close;
            form.CancelButton = close;
        }

        // The Fill body is added before the docked edges, so the heading and footer claim their
        // strips first and the text fills what remains.
        form.Controls.Add(body);
        form.Controls.Add(footer);
        form.Controls.Add(heading);
        // The heading spans the top edge, so the × must be brought in front of it to stay visible
        // and clickable.
        close.BringToFront();
        // Draws a one-pixel frame, since the form has no border of its own.
        form.Paint += (_, e) => { using var border = new Pen(Color.FromArgb(110, 84, 38)); e.Graphics.DrawRectangle(border, 0, 0, form.ClientSize.Width - 1, form.ClientSize.Height - 1); };
        // Disposes the two fonts created in this method once the form closes.
        form.FormClosed += (_, _) => { heading.Font.Dispose(); form.Font.Dispose(); };
        return form;
    }

    /// <summary>
    /// Both imports serve only the heading drag.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
}
