/*
 * Starts the WinForms app on FormMain. When the ShowWhenOpen setting is false, the form hides
 * itself as soon as it is first shown.
 */
using System;
using System.Windows.Forms;

namespace SellerSign
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            FormMain form = new FormMain();
            if (!Properties.Settings.Default.ShowWhenOpen) form.Shown += delegate { form.Hide(); };
            Application.Run(form);
        }
    }
}
