namespace SellerSign
{
    partial class SettingWindow
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.browseBtn = new System.Windows.Forms.Button();
            this.connectBtn = new System.Windows.Forms.Button();
            this.sqlPwd = new System.Windows.Forms.TextBox();
            this.label10 = new System.Windows.Forms.Label();
            this.sqlUser = new System.Windows.Forms.TextBox();
            this.sqlUserLabel = new System.Windows.Forms.Label();
            this.sqlDb = new System.Windows.Forms.TextBox();
            this.label8 = new System.Windows.Forms.Label();
            this.sqlServer = new System.Windows.Forms.TextBox();
            this.sqlServerLabel = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.sqlType = new System.Windows.Forms.ComboBox();
            this.panel1 = new System.Windows.Forms.Panel();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.loginBtn = new System.Windows.Forms.Button();
            this.btnCaptcha = new System.Windows.Forms.Button();
            this.securityTextBox = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.imgCaptcha = new System.Windows.Forms.PictureBox();
            this.passwordTextBox = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.userTextBox = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.hostTextBox = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.cerBtn = new System.Windows.Forms.Button();
            this.CertName = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.signAlgorithm = new System.Windows.Forms.ComboBox();
            this.cbSignType = new System.Windows.Forms.CheckBox();
            this.cbShowOnOpen = new System.Windows.Forms.CheckBox();
            this.cbAutoStart = new System.Windows.Forms.CheckBox();
            this.panel2 = new System.Windows.Forms.Panel();
            this.closeBtn = new System.Windows.Forms.Button();
            this.groupBox1.SuspendLayout();
            this.panel1.SuspendLayout();
            this.groupBox3.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.imgCaptcha)).BeginInit();
            this.groupBox2.SuspendLayout();
            this.panel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.BackColor = System.Drawing.Color.Transparent;
            this.groupBox1.Controls.Add(this.browseBtn);
            this.groupBox1.Controls.Add(this.connectBtn);
            this.groupBox1.Controls.Add(this.sqlPwd);
            this.groupBox1.Controls.Add(this.label10);
            this.groupBox1.Controls.Add(this.sqlUser);
            this.groupBox1.Controls.Add(this.sqlUserLabel);
            this.groupBox1.Controls.Add(this.sqlDb);
            this.groupBox1.Controls.Add(this.label8);
            this.groupBox1.Controls.Add(this.sqlServer);
            this.groupBox1.Controls.Add(this.sqlServerLabel);
            this.groupBox1.Controls.Add(this.label6);
            this.groupBox1.Controls.Add(this.sqlType);
            this.groupBox1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupBox1.Location = new System.Drawing.Point(394, 0);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(388, 438);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Kết nối đồng bộ dữ liệu";
            // 
            // browseBtn
            // 
            this.browseBtn.Location = new System.Drawing.Point(340, 79);
            this.browseBtn.Name = "browseBtn";
            this.browseBtn.Size = new System.Drawing.Size(36, 22);
            this.browseBtn.TabIndex = 3;
            this.browseBtn.Text = "...";
            this.browseBtn.UseVisualStyleBackColor = true;
            this.browseBtn.Click += new System.EventHandler(this.browseBtn_Click);
            // 
            // connectBtn
            // 
            this.connectBtn.Location = new System.Drawing.Point(13, 163);
            this.connectBtn.Name = "connectBtn";
            this.connectBtn.Size = new System.Drawing.Size(363, 34);
            this.connectBtn.TabIndex = 6;
            this.connectBtn.Text = "Kết nối";
            this.connectBtn.UseVisualStyleBackColor = true;
            this.connectBtn.Click += new System.EventHandler(this.connectBtn_Click);
            // 
            // sqlPwd
            // 
            this.sqlPwd.Location = new System.Drawing.Point(113, 135);
            this.sqlPwd.Name = "sqlPwd";
            this.sqlPwd.Size = new System.Drawing.Size(199, 22);
            this.sqlPwd.TabIndex = 5;
            this.sqlPwd.UseSystemPasswordChar = true;
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(10, 138);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(70, 17);
            this.label10.TabIndex = 13;
            this.label10.Text = "Mật khẩu:";
            // 
            // sqlUser
            // 
            this.sqlUser.Location = new System.Drawing.Point(113, 107);
            this.sqlUser.Name = "sqlUser";
            this.sqlUser.Size = new System.Drawing.Size(199, 22);
            this.sqlUser.TabIndex = 4;
            // 
            // sqlUserLabel
            // 
            this.sqlUserLabel.AutoSize = true;
            this.sqlUserLabel.Location = new System.Drawing.Point(10, 110);
            this.sqlUserLabel.Name = "sqlUserLabel";
            this.sqlUserLabel.Size = new System.Drawing.Size(85, 17);
            this.sqlUserLabel.TabIndex = 11;
            this.sqlUserLabel.Text = "Người dùng:";
            // 
            // sqlDb
            // 
            this.sqlDb.Location = new System.Drawing.Point(113, 79);
            this.sqlDb.Name = "sqlDb";
            this.sqlDb.Size = new System.Drawing.Size(221, 22);
            this.sqlDb.TabIndex = 2;
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(10, 82);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(94, 17);
            this.label8.TabIndex = 9;
            this.label8.Text = "Cơ sở dữ liệu:";
            // 
            // sqlServer
            // 
            this.sqlServer.Location = new System.Drawing.Point(113, 51);
            this.sqlServer.Name = "sqlServer";
            this.sqlServer.Size = new System.Drawing.Size(263, 22);
            this.sqlServer.TabIndex = 1;
            // 
            // sqlServerLabel
            // 
            this.sqlServerLabel.AutoSize = true;
            this.sqlServerLabel.Location = new System.Drawing.Point(10, 54);
            this.sqlServerLabel.Name = "sqlServerLabel";
            this.sqlServerLabel.Size = new System.Drawing.Size(65, 17);
            this.sqlServerLabel.TabIndex = 7;
            this.sqlServerLabel.Text = "Máy chủ:";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(7, 25);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(85, 17);
            this.label6.TabIndex = 6;
            this.label6.Text = "Loại kết nối:";
            // 
            // sqlType
            // 
            this.sqlType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.sqlType.FormattingEnabled = true;
            this.sqlType.Location = new System.Drawing.Point(113, 21);
            this.sqlType.Name = "sqlType";
            this.sqlType.Size = new System.Drawing.Size(263, 24);
            this.sqlType.TabIndex = 0;
            this.sqlType.SelectionChangeCommitted += new System.EventHandler(this.sqlType_SelectionChangeCommitted);
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.Transparent;
            this.panel1.Controls.Add(this.groupBox3);
            this.panel1.Controls.Add(this.groupBox2);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Left;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Padding = new System.Windows.Forms.Padding(0, 0, 5, 0);
            this.panel1.Size = new System.Drawing.Size(394, 438);
            this.panel1.TabIndex = 1;
            // 
            // groupBox3
            // 
            this.groupBox3.BackColor = System.Drawing.Color.Transparent;
            this.groupBox3.Controls.Add(this.loginBtn);
            this.groupBox3.Controls.Add(this.btnCaptcha);
            this.groupBox3.Controls.Add(this.securityTextBox);
            this.groupBox3.Controls.Add(this.label5);
            this.groupBox3.Controls.Add(this.imgCaptcha);
            this.groupBox3.Controls.Add(this.passwordTextBox);
            this.groupBox3.Controls.Add(this.label4);
            this.groupBox3.Controls.Add(this.userTextBox);
            this.groupBox3.Controls.Add(this.label3);
            this.groupBox3.Controls.Add(this.hostTextBox);
            this.groupBox3.Controls.Add(this.label2);
            this.groupBox3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupBox3.Location = new System.Drawing.Point(0, 204);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(389, 234);
            this.groupBox3.TabIndex = 1;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Tài khoản";
            // 
            // loginBtn
            // 
            this.loginBtn.Location = new System.Drawing.Point(12, 189);
            this.loginBtn.Name = "loginBtn";
            this.loginBtn.Size = new System.Drawing.Size(369, 34);
            this.loginBtn.TabIndex = 4;
            this.loginBtn.Text = "Đăng nhập";
            this.loginBtn.UseVisualStyleBackColor = true;
            this.loginBtn.Click += new System.EventHandler(this.loginBtn_Click);
            // 
            // btnCaptcha
            // 
            this.btnCaptcha.BackgroundImage = global::SellerSign.Properties.Resources.refresh;
            this.btnCaptcha.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.btnCaptcha.Location = new System.Drawing.Point(331, 105);
            this.btnCaptcha.Name = "btnCaptcha";
            this.btnCaptcha.Size = new System.Drawing.Size(50, 50);
            this.btnCaptcha.TabIndex = 9;
            this.btnCaptcha.UseVisualStyleBackColor = true;
            this.btnCaptcha.Click += new System.EventHandler(this.btnCaptcha_Click);
            // 
            // securityTextBox
            // 
            this.securityTextBox.Location = new System.Drawing.Point(107, 161);
            this.securityTextBox.Name = "securityTextBox";
            this.securityTextBox.Size = new System.Drawing.Size(218, 22);
            this.securityTextBox.TabIndex = 3;
            this.securityTextBox.UseSystemPasswordChar = true;
            this.securityTextBox.TextChanged += new System.EventHandler(this.input_TextChanged);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(9, 164);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(86, 17);
            this.label5.TabIndex = 7;
            this.label5.Text = "Mã bảo mật:";
            // 
            // imgCaptcha
            // 
            this.imgCaptcha.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.imgCaptcha.Location = new System.Drawing.Point(107, 105);
            this.imgCaptcha.Name = "imgCaptcha";
            this.imgCaptcha.Size = new System.Drawing.Size(218, 50);
            this.imgCaptcha.TabIndex = 6;
            this.imgCaptcha.TabStop = false;
            // 
            // passwordTextBox
            // 
            this.passwordTextBox.Location = new System.Drawing.Point(107, 77);
            this.passwordTextBox.Name = "passwordTextBox";
            this.passwordTextBox.Size = new System.Drawing.Size(218, 22);
            this.passwordTextBox.TabIndex = 2;
            this.passwordTextBox.UseSystemPasswordChar = true;
            this.passwordTextBox.TextChanged += new System.EventHandler(this.input_TextChanged);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(9, 80);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(70, 17);
            this.label4.TabIndex = 4;
            this.label4.Text = "Mật khẩu:";
            // 
            // userTextBox
            // 
            this.userTextBox.Location = new System.Drawing.Point(107, 49);
            this.userTextBox.Name = "userTextBox";
            this.userTextBox.Size = new System.Drawing.Size(218, 22);
            this.userTextBox.TabIndex = 1;
            this.userTextBox.TextChanged += new System.EventHandler(this.input_TextChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(9, 52);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(85, 17);
            this.label3.TabIndex = 2;
            this.label3.Text = "Người dùng:";
            // 
            // hostTextBox
            // 
            this.hostTextBox.Location = new System.Drawing.Point(107, 21);
            this.hostTextBox.Name = "hostTextBox";
            this.hostTextBox.Size = new System.Drawing.Size(274, 22);
            this.hostTextBox.TabIndex = 0;
            this.hostTextBox.Text = "https://portal.signhost.example";
            this.hostTextBox.TextChanged += new System.EventHandler(this.input_TextChanged);
            this.hostTextBox.Leave += new System.EventHandler(this.host_LostFocus);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(9, 24);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(41, 17);
            this.label2.TabIndex = 0;
            this.label2.Text = "Host:";
            // 
            // groupBox2
            // 
            this.groupBox2.BackColor = System.Drawing.Color.Transparent;
            this.groupBox2.Controls.Add(this.cerBtn);
            this.groupBox2.Controls.Add(this.CertName);
            this.groupBox2.Controls.Add(this.label1);
            this.groupBox2.Controls.Add(this.signAlgorithm);
            this.groupBox2.Controls.Add(this.cbSignType);
            this.groupBox2.Controls.Add(this.cbShowOnOpen);
            this.groupBox2.Controls.Add(this.cbAutoStart);
            this.groupBox2.Dock = System.Windows.Forms.DockStyle.Top;
            this.groupBox2.Location = new System.Drawing.Point(0, 0);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(389, 204);
            this.groupBox2.TabIndex = 0;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Cài đặt chung";
            // 
            // cerBtn
            // 
            this.cerBtn.Location = new System.Drawing.Point(12, 160);
            this.cerBtn.Name = "cerBtn";
            this.cerBtn.Size = new System.Drawing.Size(369, 34);
            this.cerBtn.TabIndex = 6;
            this.cerBtn.Text = "Chọn chữ ký số";
            this.cerBtn.UseVisualStyleBackColor = true;
            this.cerBtn.Click += new System.EventHandler(this.cerBtn_Click);
            // 
            // CertName
            // 
            this.CertName.Location = new System.Drawing.Point(15, 134);
            this.CertName.Name = "CertName";
            this.CertName.Size = new System.Drawing.Size(366, 23);
            this.CertName.TabIndex = 5;
            this.CertName.Text = "Vui lòng chọn chữ ký số";
            this.CertName.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 106);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(143, 17);
            this.label1.TabIndex = 4;
            this.label1.Text = "Phương thức mã hóa:";
            // 
            // signAlgorithm
            // 
            this.signAlgorithm.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.signAlgorithm.FormattingEnabled = true;
            this.signAlgorithm.Location = new System.Drawing.Point(161, 102);
            this.signAlgorithm.Name = "signAlgorithm";
            this.signAlgorithm.Size = new System.Drawing.Size(220, 24);
            this.signAlgorithm.TabIndex = 3;
            this.signAlgorithm.SelectionChangeCommitted += new System.EventHandler(this.signAlgorithm_SelectionChangeCommitted);
            // 
            // cbSignType
            // 
            this.cbSignType.AutoSize = true;
            this.cbSignType.Location = new System.Drawing.Point(12, 75);
            this.cbSignType.Name = "cbSignType";
            this.cbSignType.Size = new System.Drawing.Size(300, 21);
            this.cbSignType.TabIndex = 2;
            this.cbSignType.Text = "Luôn yêu cầu mật khẩu khi dùng chữ ký số";
            this.cbSignType.UseVisualStyleBackColor = true;
            this.cbSignType.CheckedChanged += new System.EventHandler(this.cbSignType_CheckedChanged);
            // 
            // cbShowOnOpen
            // 
            this.cbShowOnOpen.AutoSize = true;
            this.cbShowOnOpen.Location = new System.Drawing.Point(12, 48);
            this.cbShowOnOpen.Name = "cbShowOnOpen";
            this.cbShowOnOpen.Size = new System.Drawing.Size(200, 21);
            this.cbShowOnOpen.TabIndex = 1;
            this.cbShowOnOpen.Text = "Mở hộp thoại khi khởi động";
            this.cbShowOnOpen.UseVisualStyleBackColor = true;
            this.cbShowOnOpen.CheckedChanged += new System.EventHandler(this.cbShowOnOpen_CheckedChanged);
            // 
            // cbAutoStart
            // 
            this.cbAutoStart.AutoSize = true;
            this.cbAutoStart.Location = new System.Drawing.Point(12, 21);
            this.cbAutoStart.Name = "cbAutoStart";
            this.cbAutoStart.Size = new System.Drawing.Size(182, 21);
            this.cbAutoStart.TabIndex = 0;
            this.cbAutoStart.Text = "Khởi động cùng Window";
            this.cbAutoStart.UseVisualStyleBackColor = true;
            this.cbAutoStart.CheckedChanged += new System.EventHandler(this.cbAutoStart_CheckedChanged);
            // 
            // panel2
            // 
            this.panel2.BackColor = System.Drawing.Color.Transparent;
            this.panel2.Controls.Add(this.closeBtn);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel2.Location = new System.Drawing.Point(0, 438);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(782, 44);
            this.panel2.TabIndex = 2;
            // 
            // closeBtn
            // 
            this.closeBtn.Location = new System.Drawing.Point(695, 6);
            this.closeBtn.Name = "closeBtn";
            this.closeBtn.Size = new System.Drawing.Size(75, 31);
            this.closeBtn.TabIndex = 0;
            this.closeBtn.Text = "Đóng";
            this.closeBtn.UseVisualStyleBackColor = true;
            this.closeBtn.Click += new System.EventHandler(this.closeBtn_Click);
            // 
            // SettingWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(782, 482);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.panel2);
            this.Name = "SettingWindow";
            this.Text = "Cài đặt";
            this.Load += new System.EventHandler(this.SettingWindow_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.imgCaptcha)).EndInit();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Button closeBtn;
        private System.Windows.Forms.CheckBox cbSignType;
        private System.Windows.Forms.CheckBox cbShowOnOpen;
        private System.Windows.Forms.CheckBox cbAutoStart;
        private System.Windows.Forms.Button cerBtn;
        private System.Windows.Forms.Label CertName;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox signAlgorithm;
        private System.Windows.Forms.TextBox passwordTextBox;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox userTextBox;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox hostTextBox;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button btnCaptcha;
        private System.Windows.Forms.TextBox securityTextBox;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.PictureBox imgCaptcha;
        private System.Windows.Forms.Button loginBtn;
        private System.Windows.Forms.TextBox sqlServer;
        private System.Windows.Forms.Label sqlServerLabel;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.ComboBox sqlType;
        private System.Windows.Forms.TextBox sqlDb;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.TextBox sqlPwd;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.TextBox sqlUser;
        private System.Windows.Forms.Label sqlUserLabel;
        private System.Windows.Forms.Button connectBtn;
        private System.Windows.Forms.Button browseBtn;
    }
}
