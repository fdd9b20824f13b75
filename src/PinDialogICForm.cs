/*
 * PIN prompt for the IC card: the entered PIN goes to the shared icCard's Login, and on success
 * the card's certificate is stored in the shared client data and the dialog closes with OK. The
 * close button ends it with Cancel. An empty PIN or a failed login shows an error box and leaves
 * the dialog open for another try.
 */
using System;
using System.Windows.Forms;

namespace QuavoNor {
    /// <summary>
    /// ICカードの暗証番号入力ダイアログ
    /// </summary>
    public class PinDialogICForm : Form {
        /// <summary>
        /// 認証ボタン
        /// </summary>
        private System.Windows.Forms.Button authenticationButton;

        /// <summary>
        /// 閉じるボタン
        /// </summary>
        private System.Windows.Forms.Button CloseButton;

        /// <summary>
        /// PIN文字列
        /// </summary>
        private System.Windows.Forms.Label label1;

        /// <summary>
        /// 暗証番号
        /// </summary>
        private System.Windows.Forms.TextBox PinTextBox;

        /// <summary>
        /// フォームの構成
        /// </summary>
        public PinDialogICForm() {
            InitializeComponent();
            // Fixed size with no minimize or maximize, and kept on top so the prompt stays in
            // front of other windows.
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.TopMost = true;
            this.Activate();
        }

        /// <summary>
        /// 閉じるボタンクリックイベントハンドラ
        /// </summary>
        private void CloseButton_Click(object sender, EventArgs e) {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// 認証ボタンクリックイベントハンドラ
        /// </summary>
        private void AuthenticationButton_Click(object sender, EventArgs e) {
            String pin = this.PinTextBox.Text;

            // An empty PIN is rejected before the card is touched.
            if (pin.Length == 0) {
                MessageBox.Show("暗証番号を入力して下さい。", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            try {
                // The card's error (wrong PIN, no card, ...) comes as the exception's message, and
                // the dialog stays open for another try.
                AppServer.icCard.Login(pin);
                // The certificate is read only after Login succeeds; IsInCertificateValidity later
                // checks it through this same clientData field.
                AppServer.clientData.certificate = AppServer.icCard.GetCertificate();
                // ToString(true) writes the verbose certificate dump to the debug log.
                AppServer.DebugLog("[証明書中身]" + AppServer.clientData.certificate.ToString(true));

                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// フォーム初期化
        /// </summary>
        private void InitializeComponent() {
            this.authenticationButton = new System.Windows.Forms.Button();
            this.CloseButton = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.PinTextBox = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // authenticationButton
            // 
            this.authenticationButton.Location = new System.Drawing.Point(60, 70);
            this.authenticationButton.Name = "authenticationButton";
            this.authenticationButton.Size = new System.Drawing.Size(87, 25);
            this.authenticationButton.TabIndex = 1;
            this.authenticationButton.Text = "認証";
            this.authenticationButton.UseVisualStyleBackColor = true;
            this.authenticationButton.Click += new System.EventHandler(AuthenticationButton_Click);
            // 
            // CloseButton
            // 
            this.CloseButton.Location = new System.Drawing.Point(170, 70);
            this.CloseButton.Name = "CloseButton";
            this.CloseButton.Size = new System.Drawing.Size(87, 25);
            this.CloseButton.TabIndex = 2;
            this.CloseButton.Text = "閉じる";
            this.CloseButton.UseVisualStyleBackColor = true;
            this.CloseButton.Click += new System.EventHandler(CloseButton_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(27, 33);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(29, 13);
            this.label1.TabIndex = 3;
            this.label1.Text = "PIN:";
            // 
            // PinTextBox
            // 
            this.PinTextBox.Location = new System.Drawing.Point(80, 30);
            this.PinTextBox.Name = "PinTextBox";
            this.PinTextBox.PasswordChar = '*';
            this.PinTextBox.Size = new System.Drawing.Size(177, 20);
            this.PinTextBox.TabIndex = 0;
            // 
            // PinDialogICForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(317, 117);
            this.Controls.Add(this.PinTextBox);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.CloseButton);
            this.Controls.Add(this.authenticationButton);
            this.Font = new System.Drawing.Font("MS UI Gothic", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.Name = "PinDialogICForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "MOD OBVIMEX CALS/EC";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
