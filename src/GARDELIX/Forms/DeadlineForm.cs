/*
 * Base dialog that places OK and Cancel at the bottom right and a 64-pixel picture at the top
 * left. It closes itself with DialogResult.Abort once the local clock passes the deadline. Derived
 * forms add their own controls to the right of the picture, from x = 90.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GARDELIX.Forms
{
    /// <summary>
    /// Основа диалогов: кнопки "ОК" и "Отмена", картинка слева и закрытие с результатом Abort по
    /// истечении срока ожидания.
    /// </summary>
    class DeadlineForm : Form
    {
        /// <summary>
        /// The deadline is checked every 250 ms, so the dialog can close up to a quarter second
        /// after the deadline passes.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 250 };
        protected readonly Button btnOK = new Button { Text = "ОК", DialogResult = DialogResult.OK };
        protected readonly Button btnCancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel };

        public DeadlineForm(string caption, Image image, DateTime deadline, int width, int height)
        {
            Text = caption ?? "GARDELIX";
            ClientSize = new Size(width, height);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            TopMost = true;
            // Buttons are placed relative to the client size. For 380 by 120, OK sits at (200, 85)
            // and Cancel at (290, 85).
            btnOK.SetBounds(width - 180, height - 35, 80, 25);
            btnCancel.SetBounds(width - 90, height - 35, 80, 25);
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            Controls.Add(btnOK);
            Controls.Add(btnCancel);
            Controls.Add(new PictureBox { Image = image, Bounds = new Rectangle(10, 10, 64, 64) });
            timer.Tick += (s, e) =>
            {
                if (DateTime.Now > deadline)
                {
                    timer.Stop();
                    // Setting DialogResult on a modal form ends ShowDialog with Abort, which
                    // UI.ShowDialog turns into the timeout text. The timer is stopped first so it
                    // cannot fire again.
                    DialogResult = DialogResult.Abort;
                }
            };
            timer.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
