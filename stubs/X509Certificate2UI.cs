// Stand-in for X509Certificate2UI.SelectFromCollection, which Mono does not implement
// (NotImplementedException). Compiled into SellerSign only when the build is not on Windows:
// a plain dialog that lists the certificates by subject, with OK and Cancel.
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
    internal static class X509Certificate2UI
    {
        /// <summary>
        /// selectionFlag is ignored here, so at most one certificate comes back, whereas the
        /// Windows dialog lets MultiSelection return several.
        /// </summary>
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            X509Certificate2Collection selected = new X509Certificate2Collection();
            using (Form form = new Form())
            {
                form.Text = title;
                form.ClientSize = new Drawing.Size(480, 260);
                Label label = new Label { Text = message, Dock = DockStyle.Top, Height = 30 };
                ListBox list = new ListBox { Dock = DockStyle.Fill, DisplayMember = "Subject" };
                foreach (X509Certificate2 certificate in certificates)
                    list.Items.Add(certificate);
                if (list.Items.Count > 0) list.SelectedIndex = 0;
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(ok);
                form.Controls.Add(list);
                form.Controls.Add(label);
                form.Controls.Add(buttons);
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                if (form.ShowDialog() == DialogResult.OK && list.SelectedItem != null)
                    selected.Add((X509Certificate2)list.SelectedItem);
            }
            return selected;
        }
    }
}
