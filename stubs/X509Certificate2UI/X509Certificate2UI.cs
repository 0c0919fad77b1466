// Stand-in for Windows' certificate picker (X509Certificate2UI), which Mono leaves unimplemented.
// Compiled into the program only where the OS isn't Windows: a small WinForms dialog that lists
// the certificates by subject and returns the ones selected, or none on Cancel.
using System.Linq;
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
    public static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            var selected = new X509Certificate2Collection();
            using (var form = new Form { Text = title, Width = 520, Height = 300, StartPosition = FormStartPosition.CenterScreen })
            {
                var label = new Label { Text = message, Dock = DockStyle.Top, Height = 36 };
                var list = new ListBox { Dock = DockStyle.Fill, SelectionMode = selectionFlag == X509SelectionFlag.MultiSelection ? SelectionMode.MultiExtended : SelectionMode.One };
                foreach (X509Certificate2 certificate in certificates)
                {
                    // Only each certificate's subject is listed, unlike Windows' picker, which
                    // also shows columns such as issuer and expiry date.
                    list.Items.Add(certificate.Subject);
                }
                if (list.Items.Count > 0)
                {
                    list.SelectedIndex = 0;
                }
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Right };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right };
                var buttons = new Panel { Dock = DockStyle.Bottom, Height = 30 };
                buttons.Controls.AddRange(new Control[] { ok, cancel });
                form.Controls.AddRange(new Control[] { list, label, buttons });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                form.Shown += (sender, e) => ok.Focus();
                if (form.ShowDialog() == DialogResult.OK)
                {
                    foreach (int index in list.SelectedIndices.Cast<int>())
                    {
                        selected.Add(certificates[index]);
                    }
                }
            }
            return selected;
        }
    }
}
