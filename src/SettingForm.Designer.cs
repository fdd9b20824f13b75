namespace QuavoNor {
    partial class SettingForm {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SettingForm));
            this.btnClose = new System.Windows.Forms.Button();
            this.btnSave = new System.Windows.Forms.Button();
            this.GroupBox1 = new System.Windows.Forms.GroupBox();
            this.rbMode_admin = new System.Windows.Forms.RadioButton();
            this.rbMode_user = new System.Windows.Forms.RadioButton();
            this.checkBox1 = new System.Windows.Forms.CheckBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.label_level = new System.Windows.Forms.Label();
            this.comboBox_level = new System.Windows.Forms.ComboBox();
            this.GroupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            //
            // btnClose
            //
            this.btnClose.Location = new System.Drawing.Point(182, 282);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(75, 23);
            this.btnClose.TabIndex = 6;
            this.btnClose.Text = "キャンセル";
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            //
            // btnSave
            //
            this.btnSave.Location = new System.Drawing.Point(72, 282);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(75, 23);
            this.btnSave.TabIndex = 4;
            this.btnSave.Text = "設定";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            //
            // GroupBox1
            //
            this.GroupBox1.Controls.Add(this.rbMode_admin);
            this.GroupBox1.Controls.Add(this.rbMode_user);
            this.GroupBox1.Location = new System.Drawing.Point(12, 106);
            this.GroupBox1.Name = "GroupBox1";
            this.GroupBox1.Size = new System.Drawing.Size(304, 85);
            this.GroupBox1.TabIndex = 5;
            this.GroupBox1.TabStop = false;
            this.GroupBox1.Text = "動作モード";
            //
            // rbMode_admin
            //
            this.rbMode_admin.AutoSize = true;
            this.rbMode_admin.Checked = true;
            this.rbMode_admin.Location = new System.Drawing.Point(18, 47);
            this.rbMode_admin.Name = "rbMode_admin";
            this.rbMode_admin.Size = new System.Drawing.Size(75, 16);
            this.rbMode_admin.TabIndex = 6;
            this.rbMode_admin.TabStop = true;
            this.rbMode_admin.Text = "管理モード";
            this.rbMode_admin.UseVisualStyleBackColor = true;
            //
            // rbMode_user
            //
            this.rbMode_user.AutoSize = true;
            this.rbMode_user.Location = new System.Drawing.Point(18, 25);
            this.rbMode_user.Name = "rbMode_user";
            this.rbMode_user.Size = new System.Drawing.Size(91, 16);
            this.rbMode_user.TabIndex = 6;
            this.rbMode_user.Text = "ユーザーモード";
            this.rbMode_user.UseVisualStyleBackColor = true;
            //
            // checkBox1
            //
            this.checkBox1.AutoSize = true;
            this.checkBox1.Location = new System.Drawing.Point(18, 30);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Size = new System.Drawing.Size(94, 16);
            this.checkBox1.TabIndex = 7;
            this.checkBox1.Text = "ログを表示する";
            this.checkBox1.UseVisualStyleBackColor = true;
            this.checkBox1.CheckedChanged += new System.EventHandler(this.checkBox1_CheckedChanged);
            //
            // groupBox2
            //
            this.groupBox2.Controls.Add(this.label_level);
            this.groupBox2.Controls.Add(this.comboBox_level);
            this.groupBox2.Controls.Add(this.checkBox1);
            this.groupBox2.Location = new System.Drawing.Point(12, 12);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(304, 76);
            this.groupBox2.TabIndex = 7;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "コンソール出力";
            //
            // label_level
            //
            this.label_level.AutoSize = true;
            this.label_level.Location = new System.Drawing.Point(158, 31);
            this.label_level.Name = "label_level";
            this.label_level.Size = new System.Drawing.Size(58, 12);
            this.label_level.TabIndex = 9;
            this.label_level.Text = "出力レベル";
            //
            // comboBox_level
            //
            this.comboBox_level.FormattingEnabled = true;
            this.comboBox_level.Items.AddRange(new object[] {
            "1",
            "2",
            "3",
            "4",
            "5",
            "6",
            "7",
            "8",
            "9"});
            this.comboBox_level.Location = new System.Drawing.Point(222, 28);
            this.comboBox_level.Name = "comboBox_level";
            this.comboBox_level.Size = new System.Drawing.Size(57, 20);
            this.comboBox_level.TabIndex = 8;
            //
            // SettingForm
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(330, 309);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.GroupBox1);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.btnClose);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "SettingForm";
            this.Text = "Obvimex eb Client 設定";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Form1_FormClosed);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.GroupBox1.ResumeLayout(false);
            this.GroupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.Button btnSave;
        private System.Windows.Forms.GroupBox GroupBox1;
        private System.Windows.Forms.RadioButton rbMode_admin;
        private System.Windows.Forms.RadioButton rbMode_user;
        private System.Windows.Forms.CheckBox checkBox1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Label label_level;
        private System.Windows.Forms.ComboBox comboBox_level;
    }
}
