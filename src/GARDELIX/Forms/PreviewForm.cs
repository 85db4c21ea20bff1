/*
 * Confirmation dialog shown before signing. It holds a caption that names the document count for a
 * batch, the document text in a read-only box, and the names of attached files. Like other
 * DeadlineForm dialogs, it closes at the data's deadline.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GARDELIX.Data;

namespace GARDELIX.Forms
{
    /// <summary>
    /// Просмотр подписываемого документа и списка файлов перед подписанием.
    /// </summary>
    class PreviewForm : DeadlineForm
    {
        public PreviewForm(DataToSign data)
            : base("Подписание документа", Properties.Resources.crosskey_64, data.Deadline, 600, 420)
        {
            // A count above 1 switches to the batch question; for DocumentsCount 3, the caption
            // asks to sign a batch of 3 documents.
            string caption = data.DocumentsCount > 1 ? $"Подписать пачку из {data.DocumentsCount} документов?" : "Подписать документ?";
            Controls.Add(new Label { Text = caption, Bounds = new Rectangle(90, 10, 500, 20) });
            Controls.Add(new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Text = data.Text.Replace("\r\n", "\n").Replace("\n", "\r\n"),
                Bounds = new Rectangle(90, 35, 500, 250)
            });
            ListBox files = new ListBox { Bounds = new Rectangle(90, 295, 500, 80) };
            files.Items.AddRange(data.FilesToSign.Select(f => (object)f.FileName).ToArray());
            Controls.Add(files);
            btnOK.Text = "Подписать";
        }
    }
}
