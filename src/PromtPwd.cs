/*
 * A modal password dialog. OK and Cancel set DialogResult, and Password reads the masked text box.
 */
using System.Windows.Forms;

namespace SellerSign
{
    public partial class PromtPwd : Form
    {
        public PromtPwd()
        {
            InitializeComponent();
        }

        public string Password
        {
            get { return pwdTextBox.Text; }
        }
    }
}
