/*
 * Collects a password into MaskedBuffer objects rather than a string. Each text box only echoes
 * asterisks, while key presses and Ctrl+V paste feed the matching buffer. With newPassword, a
 * second buffer holds the confirmation. The OK click checks for an empty entry or a mismatch,
 * shows the reason in red, and sets OK only when both checks pass. UI.GetPassword takes a copy of
 * Password after OK, because Dispose releases both buffers together with the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GARDELIX.Passwords;

namespace GARDELIX.Forms
{
    /// <summary>
    /// Ввод пароля (PIN). Введенные символы попадают в MaskedBuffer, а поле показывает только
    /// звездочки. Для нового пароля он вводится дважды.
    /// </summary>
    class PasswordForm : DeadlineForm
    {
        private readonly MaskedBuffer password = new MaskedBuffer();
        private readonly MaskedBuffer confirmation;
        private readonly Label lblError = new Label { ForeColor = Color.Red, Bounds = new Rectangle(90, 125, 280, 20) };

        public MaskedBuffer Password { get { return password; } }

        public PasswordForm(string caption, string text, bool newPassword, bool hardware, DateTime deadline)
            : base(caption, hardware ? Properties.Resources.pinpad_64 : Properties.Resources.lock_64, deadline, 380, 190)
        {
            Controls.Add(new Label { Text = text ?? "Введите пароль", Bounds = new Rectangle(90, 10, 280, 30) });
            Controls.Add(PasswordBox(password, 45));
            if (newPassword)
            {
                confirmation = new MaskedBuffer();
                Controls.Add(new Label { Text = "Повторите пароль", Bounds = new Rectangle(90, 75, 280, 20) });
                Controls.Add(PasswordBox(confirmation, 95));
            }
            Controls.Add(lblError);
            // With DialogResult.None, clicking OK no longer closes the form; the handler below
            // decides whether it closes.
            btnOK.DialogResult = DialogResult.None;
            btnOK.Click += (s, e) =>
            {
                if (password.isEmpty)
                {
                    lblError.Text = "Пароль не введен";
                }
                else if (confirmation != null && !password.Compare(confirmation))
                {
                    lblError.Text = "Пароли не совпадают";
                }
                else
                {
                    DialogResult = DialogResult.OK;
                }
            };
        }

        /// <summary>
        /// A text box that never holds the characters: each key press goes to the buffer, Ctrl+V
        /// takes the clipboard text into it, and the box shows one '*' per character.
        /// </summary>
        private TextBox PasswordBox(MaskedBuffer buffer, int top)
        {
            // ShortcutsEnabled = false turns off the box's own clipboard shortcuts and context
            // menu, so paste can only come through the KeyDown handler below.
            TextBox box = new TextBox { Bounds = new Rectangle(90, top, 280, 20), ShortcutsEnabled = false };
            box.KeyPress += (s, e) =>
            {
                // Backspace removes the last buffered character; on an empty buffer it does
                // nothing.
                if (e.KeyChar == '\b')
                {
                    if (!buffer.isEmpty)
                    {
                        buffer.Remove(1);
                    }
                }
                else if (!char.IsControl(e.KeyChar))
                {
                    buffer.Append((byte)e.KeyChar);
                }
                // Handled stops the TextBox from inserting the character itself. The text is then
                // rebuilt as one '*' per buffered character, and the caret is moved to the end.
                e.Handled = true;
                box.Text = new string('*', buffer.Length());
                box.SelectionStart = box.Text.Length;
            };
            box.KeyDown += (s, e) =>
            {
                if (e.Control && e.KeyCode == Keys.V)
                {
                    // The clipboard copy is disposed as soon as its contents are appended. A null
                    // result means nothing was captured, and the buffer is left unchanged.
                    using (MaskedBuffer clip = MaskedBuffer.CaptureClipboard())
                    {
                        if (clip != null)
                        {
                            buffer.Append(clip, clip.Length());
                        }
                    }
                    box.Text = new string('*', buffer.Length());
                    // SuppressKeyPress keeps the key from also reaching the KeyPress handler.
                    e.SuppressKeyPress = true;
                }
            };
            return box;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                password.Dispose();
                confirmation?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
