/*
 * Lets the user set console logging and the operating mode, both stored in application settings.
 * Form1_Load maps the saved level and mode onto the controls, and btnSave_Click writes them back
 * before calling AppServer.ChangeSetting. A level of 3 or more shows as a checked log box. The
 * mode group and the level box are shown, and a typed level is used, only in admin mode.
 */
namespace QuavoNor {
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Windows.Forms;

    public partial class SettingForm : Form {
        public List<string> log_ary = new List<string>();
        public SettingForm() {
            InitializeComponent();
            Icon = AppServer.frm.mIcon;
        }

        private void Form1_Load(object sender, EventArgs e) {
            this.Visible = true;
            int level = Properties.Settings.Default.level;
            if (level >= 3) {
                checkBox1.Checked = true;
            } else {
                checkBox1.Checked = false;
            }
            string mode = Properties.Settings.Default.mode;
            // Any mode other than "admin", including an empty or null value, falls to user mode.
            switch (mode) {
                case "admin":
                    rbMode_admin.Checked = true;
                    GroupBox1.Visible = true;

                    label_level.Visible = true;
                    comboBox_level.Visible = true;
                    break;
                default:
                    rbMode_user.Checked = true;
                    GroupBox1.Visible = false;

                    label_level.Visible = false;
                    comboBox_level.Visible = false;
                    break;
            }
            // Set last because checking the box fires checkBox1_CheckedChanged, which writes 3
            // into the level box; with a saved level of 5 the box first shows 3, then this line
            // restores 5.
            comboBox_level.Text = level.ToString();
        }

        private void Form1_FormClosed(object sender, FormClosedEventArgs e) {
            this.Close();
        }

        public void add_log(string time, string log){
            log = "[" + time + "] " + log + "\r\n";
        }

        /// <summary>
        /// Toggling the box resets the level text to that state's default, 3 when checked and 1
        /// when not.
        /// </summary>
        private void checkBox1_CheckedChanged(object sender, EventArgs e) {
            if (checkBox1.Checked) {
                comboBox_level.Text = "3";
            } else {
                comboBox_level.Text = "1";
            }
        }

        private void btnClose_Click(object sender, EventArgs e) {
            this.Close();
        }

        private void btnSave_Click(object sender, EventArgs e) {
            // GroupBox1 holds only the two radio buttons, so the cast in the loop holds; the loop
            // stops at the first checked one.
            foreach (RadioButton r in GroupBox1.Controls) {
                if (r.Checked) {
                    switch (r.Name) {
                        case "rbMode_admin":
                            Properties.Settings.Default.mode = "admin";
                            break;
                        default:
                            Properties.Settings.Default.mode = "user";
                            break;
                    }
                    break;
                }
            }

            if (checkBox1.Checked) {
                Properties.Settings.Default.level = 3;
                // Text typed into the combo box that is not a number keeps level 3; the value is not
                // limited to 1–9.
                int typedLevel;
                if(rbMode_admin.Checked && int.TryParse(comboBox_level.Text, out typedLevel)) {
                    Properties.Settings.Default.level = typedLevel;
                }
                AppServer.ChangeSetting();
            } else {
                Properties.Settings.Default.level = 1;
                AppServer.ChangeSetting();
            }
            MessageBox.Show("設定を変更しました。");
            this.Close();
        }
    }
}
