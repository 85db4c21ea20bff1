/*
 * A prompt with an optional list, built on DeadlineForm. With a list, OK stays disabled until an
 * item is selected, and a double-click on an item accepts it. Without a list, the dialog is a
 * plain confirmation 120 pixels high instead of 230. Callers read SelectedIndex only after an OK
 * result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GARDELIX.Forms
{
    /// <summary>
    /// Выбор одного из вариантов списка; без списка - сообщение с подтверждением.
    /// </summary>
    class ChoiceForm : DeadlineForm
    {
        private readonly ListBox lstItems;

        public int SelectedIndex { get { return lstItems.SelectedIndex; } }

        public ChoiceForm(string caption, string text, Image image, List<string> items, DateTime deadline)
            : base(caption, image, deadline, 380, items == null ? 120 : 230)
        {
            Controls.Add(new Label { Text = text, Bounds = new Rectangle(90, 10, 280, 40) });
            if (items != null)
            {
                lstItems = new ListBox { Bounds = new Rectangle(90, 55, 280, 120) };
                lstItems.Items.AddRange(items.ToArray());
                // Clearing the selection disables OK again, so an OK result always comes with an
                // index of 0 or more.
                lstItems.SelectedIndexChanged += (s, e) => btnOK.Enabled = lstItems.SelectedIndex >= 0;
                lstItems.DoubleClick += (s, e) => btnOK.PerformClick();
                btnOK.Enabled = false;
                Controls.Add(lstItems);
            }
        }
    }
}
