/*
 * Lets the user pick a PKCS#12 file and enter its PIN, then puts the loaded certificate in
 * AppServer.clientData.certificate for signing. PinDialogForm checks the file when the
 * authenticate button is pressed. The file must exist and open with the PIN, and the certificate
 * must contain a private key, must not use an EC key and, if it has a key-usage extension, must
 * allow digital signatures. Only then is the certificate stored and the dialog closed with OK. The
 * PinDialog command shows this form, or PinDialogICForm when clientData.useICCard is set, as a
 * modal dialog whenever AppServer.pinDialogForm is null or disposed, and turns the result into the
 * response status.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace QuavoNor {
    public class PinDialogForm : Form {
        /// <summary>
        /// 初期ディレクトリ
        /// </summary>
        private static string lastDirectory = string.Empty;

        /// <summary>
        /// 必須設定
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// ファイルの参照ボタン
        /// </summary>
        private System.Windows.Forms.Button fileReferenceButton;

        /// <summary>
        /// 認証ボタン
        /// </summary>
        private System.Windows.Forms.Button authenticationButton;

        /// <summary>
        /// 閉じるボタン
        /// </summary>
        private System.Windows.Forms.Button CloseButton;

        /// <summary>
        /// PKCS#12の文字列
        /// </summary>
        private System.Windows.Forms.Label label1;

        /// <summary>
        /// PIN文字列
        /// </summary>
        private System.Windows.Forms.Label label2;

        /// <summary>
        /// ファイル名
        /// </summary>
        private System.Windows.Forms.TextBox FileNameTextBox;

        /// <summary>
        /// 暗証番号
        /// </summary>
        private System.Windows.Forms.TextBox PinTextBox;

        /// <summary>
        /// フォームの構成
        /// </summary>
        public PinDialogForm() {
            InitializeComponent();
            this.Text = "MOD OBVIMEX CALS/EC";
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            // Kept above other windows and activated, so the modal prompt is not hidden behind
            // them.
            this.TopMost = true;
            this.Activate();
        }

        /// <summary>
        /// 参照ボタンクリックイベントハンドラ
        /// </summary>
        /// <param name="sender">[I] イベント送信元オブジェクト</param>
        /// <param name="e">[I] イベント引数</param>
        private void FileReferenceButton_Click(object sender, EventArgs e) {
            using (var dlg = new OpenFileDialog()) {
                if (lastDirectory.Length == 0)
                    dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                else
                    dlg.InitialDirectory = lastDirectory;
                dlg.Filter = "p12ファイル(*.p12)|*.p12";
                dlg.FilterIndex = 1;
                // The folder is remembered through lastDirectory rather than through the dialog's
                // own directory restore.
                dlg.RestoreDirectory = false;

                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                    FileNameTextBox.Text = dlg.FileName;
                    lastDirectory = System.IO.Path.GetDirectoryName(dlg.FileName);
                }
            }
        }

        /// <summary>
        /// 閉じるボタンクリックイベントハンドラ
        /// </summary>
        /// <param name="sender">[I] イベント送信元オブジェクト</param>
        /// <param name="e">[I] イベント引数</param>
        private void CloseButton_Click(object sender, EventArgs e) {
            // Cancel is what the PinDialog command maps to status "false".
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// 認証ボタンクリックイベントハンドラ
        /// </summary>
        /// <param name="sender">[I] イベント送信元オブジェクト</param>
        /// <param name="e">[I] イベント引数</param>
        private void AuthenticationButton_Click(object sender, EventArgs e) {
            String fileName = this.FileNameTextBox.Text;
            String password = this.PinTextBox.Text;

            // Each check that fails shows a message and returns with the dialog still open, so the
            // user can correct the file or PIN.
            if (fileName.Length == 0) {
                MessageBox.Show("ファイル名を指定して下さい。", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            else if (!System.IO.File.Exists(fileName)) {
                MessageBox.Show("ファイルが存在しません。", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            try {
                // A wrong PIN or an unreadable file makes this constructor throw
                // CryptographicException, which is handled at the bottom with the dialog left
                // open.
                var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(fileName, password, System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.Exportable);

                if (!cert.HasPrivateKey) {
                    // 秘密かぎが含まれていない証明書
                    MessageBox.Show("非公開鍵が含まれていません。", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }
                // ECDSA keys are rejected; only keys with another algorithm may be stored. The key's
                // algorithm (id-ecPublicKey for ECDSA) is read from the certificate, since PrivateKey
                // throws for an EC key.
                if (cert.GetKeyAlgorithm() == "1.2.840.10045.2.1") {
                    // 鍵交換アルゴリズムがECDSAの場合
                    MessageBox.Show("ECDSAは使用できません。", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }

                // A certificate without a key-usage extension passes this loop; only one that
                // lists usages without DigitalSignature is refused.
                var enumerator = cert.Extensions.GetEnumerator();

                while (enumerator.MoveNext()) {
                    System.Security.Cryptography.X509Certificates.X509Extension extension = enumerator.Current;
                    if (extension.GetType() == typeof(System.Security.Cryptography.X509Certificates.X509KeyUsageExtension)) {
                        // 鍵用途にデジタル署名が含まれていない場合は終わり。
                        if ((((System.Security.Cryptography.X509Certificates.X509KeyUsageExtension)extension).KeyUsages
                            & System.Security.Cryptography.X509Certificates.X509KeyUsageFlags.DigitalSignature)
                            != System.Security.Cryptography.X509Certificates.X509KeyUsageFlags.DigitalSignature) {
                            MessageBox.Show("署名用の公開鍵ではありません。", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            return;
                        }
                    }
                }

                // 証明書内容格納
                AppServer.clientData.certificate = cert;
                AppServer.DebugLog("[証明書中身]" + cert.ToString(true));

                // 指定したPINで認証OK
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (System.Security.Cryptography.CryptographicException ex) {
                MessageBox.Show("証明書の読込みに失敗しました。" + "\n" + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }

        }

        /// <summary>
        /// フォーム消去
        /// </summary>
        /// <param name="disposing">[I] Disposeメソッドの呼ばれ方のフラグ</param>
        protected override void Dispose(bool disposing) {
            // components is disposed only on an explicit Dispose, not on the finalizer path.
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// フォーム初期化
        /// </summary>
        private void InitializeComponent() {
            this.fileReferenceButton = new System.Windows.Forms.Button();
            this.authenticationButton = new System.Windows.Forms.Button();
            this.CloseButton = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.FileNameTextBox = new System.Windows.Forms.TextBox();
            this.PinTextBox = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // fileReferenceButton
            // 
            this.fileReferenceButton.Location = new System.Drawing.Point(434, 27);
            this.fileReferenceButton.Name = "fileReferenceButton";
            this.fileReferenceButton.Size = new System.Drawing.Size(87, 25);
            this.fileReferenceButton.TabIndex = 0;
            this.fileReferenceButton.Text = "参照";
            this.fileReferenceButton.UseVisualStyleBackColor = true;
            this.fileReferenceButton.Click += new System.EventHandler(FileReferenceButton_Click);
            // 
            // authenticationButton
            // 
            this.authenticationButton.Location = new System.Drawing.Point(162, 104);
            this.authenticationButton.Name = "authenticationButton";
            this.authenticationButton.Size = new System.Drawing.Size(87, 25);
            this.authenticationButton.TabIndex = 1;
            this.authenticationButton.Text = "認証";
            this.authenticationButton.UseVisualStyleBackColor = true;
            this.authenticationButton.Click += new System.EventHandler(AuthenticationButton_Click);
            // 
            // CloseButton
            // 
            this.CloseButton.Location = new System.Drawing.Point(288, 104);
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
            this.label1.Size = new System.Drawing.Size(94, 13);
            this.label1.TabIndex = 3;
            this.label1.Text = "PKCS#12(.P12)";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(27, 70);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(29, 13);
            this.label2.TabIndex = 4;
            this.label2.Text = "PIN:";
            // 
            // FileNameTextBox
            // 
            this.FileNameTextBox.Location = new System.Drawing.Point(133, 30);
            this.FileNameTextBox.Name = "FileNameTextBox";
            this.FileNameTextBox.Size = new System.Drawing.Size(283, 20);
            this.FileNameTextBox.TabIndex = 5;
            // 
            // PinTextBox
            // 
            this.PinTextBox.Location = new System.Drawing.Point(133, 67);
            this.PinTextBox.Name = "PinTextBox";
            this.PinTextBox.PasswordChar = '*';
            this.PinTextBox.Size = new System.Drawing.Size(116, 20);
            this.PinTextBox.TabIndex = 6;
            // 
            // PinDialogForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(543, 157);
            this.Controls.Add(this.PinTextBox);
            this.Controls.Add(this.FileNameTextBox);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.CloseButton);
            this.Controls.Add(this.authenticationButton);
            this.Controls.Add(this.fileReferenceButton);
            this.Font = new System.Drawing.Font("MS UI Gothic", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.Name = "PinDialogForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "MOD OBVIMEX CALS/EC";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }

    /// <summary>
    /// PIN認証 の取得を行う。
    /// </summary>
    class PinDialog : APeldavikCommand {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public PinDialog() {
        }

        /// <summary>
        /// コマンドを実行する
        /// </summary>
        /// <param name="args">[I] コマンド引数</param>
        /// <returns>[O] コマンド応答</returns>
        public override List<CallData> exec(CallData args) {
            var ret = new List<CallData>();
            ret.Add(args);

            var pinDialogForm = AppServer.pinDialogForm;

            // PIN認証を行っていない場合、またはDisposeされている場合
            if( pinDialogForm == null || pinDialogForm.IsDisposed == true ) {
                // The form is disposed at the end of this using block, while
                // AppServer.pinDialogForm still refers to it.
                using( Form dlg = AppServer.clientData.useICCard == false ? new PinDialogForm() as Form : new PinDialogICForm() as Form ) {
                   pinDialogForm= AppServer.pinDialogForm = dlg; // Clearコマンドの挙動の兼ね合いのため変数を分離
                    pinDialogForm.ShowDialog();
                    // Any result other than OK or Cancel leaves the status unchanged.
                    switch( pinDialogForm.DialogResult ) {
                        case DialogResult.OK:
                            AppServer.DebugLog( "認証OK" );
                            ret[0].status = "true";
                            break;
                        case DialogResult.Cancel:
                            AppServer.DebugLog( "認証キャンセル" );
                            ret[0].status = "false";
                            break;
                    }
                }
            }

            return ret;
        }

    }    // class PinDialog()
}
