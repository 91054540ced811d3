/*
 * Checks whether an RSA private key and an RSA public key, entered as text, belong together.
 * Either text box can be typed into or filled from a file picked in a dialog. On verify, the
 * public key text loses its PEM header, footer and CRLFs and is parsed with BouncyCastle from
 * Base64. The private key is read as PEM, and both keys are imported into .NET RSA objects. The
 * keys match when their moduli are equal, and each parse failure shows its own message and stops.
 */
using System.IO;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace GaldaFen;

public class FrmVerifyKeys : Form
{
	private System.ComponentModel.IContainer components;

	private System.Windows.Forms.TextBox txtPrivateKey;

	private System.Windows.Forms.Label lblPrivateKey;

	private System.Windows.Forms.TextBox txtPublicKey;

	private System.Windows.Forms.Label lblPublicKey;

	private System.Windows.Forms.Button btnReadPrivateKeyFromFile;

	private System.Windows.Forms.Button btnReadPublicKeyFromFile;

	private System.Windows.Forms.Button button2;

	private System.Windows.Forms.OpenFileDialog openFileDialog1;

	private System.Windows.Forms.Button btnVerify;
	public FrmVerifyKeys()
	{
		InitializeComponent();
	}
	/// <summary>
	/// Replaces the box's text with the whole chosen file, while Cancel leaves it as it was. The
	/// public-key handler below does the same.
	/// </summary>
	private void btnReadPrivateKeyFromFile_Click(object sender, EventArgs e)
	{
		System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
		if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)
		{
			return;
		}
		txtPrivateKey.Text = File.ReadAllText(openFileDialog.FileName);
	}
	private void btnReadPublicKeyFromFile_Click(object sender, EventArgs e)
	{
		System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
		if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)
		{
			return;
		}
		txtPublicKey.Text = File.ReadAllText(openFileDialog.FileName);
	}
	private void btnVerify_Click(object sender, EventArgs e)
	{
		string publicKey = txtPublicKey.Text;
		string privateKey = txtPrivateKey.Text;
		// Only the Base64 body may remain, because the dashes in the marker lines are not Base64
		// and FromBase64String would throw on them.
		publicKey = publicKey.Replace("-----BEGIN PUBLIC KEY-----", "");
		publicKey = publicKey.Replace("-----END PUBLIC KEY-----", "");
		publicKey = publicKey.Replace("\r\n", "");
		// The private key keeps its markers, which PemReader uses to find the block and tell its
		// type.
		privateKey = privateKey.Replace("\r\n", "");
		using RSA publicKeyRsa = RSA.Create();
		using RSACryptoServiceProvider privateKeyRsa = new RSACryptoServiceProvider();
		try
		{
			// The cast assumes an RSA key, so another key type or bad Base64 throws here and is
			// reported by the catch below.
			RsaKeyParameters rsaKeyParameters = (RsaKeyParameters)PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKey));
			RSAParameters publicKeyParameters = default(RSAParameters);
			// ToByteArrayUnsigned gives big-endian bytes with no sign byte, the form RSAParameters
			// expects; for example, an exponent of 65537 becomes 01 00 01.
			publicKeyParameters.Modulus = rsaKeyParameters.Modulus.ToByteArrayUnsigned();
			publicKeyParameters.Exponent = rsaKeyParameters.Exponent.ToByteArrayUnsigned();
			publicKeyRsa.ImportParameters(publicKeyParameters);
		}
		catch
		{
			MessageBox.Show("ساختار کلید عمومی معتبر نمی باشد.", "ساختار کلید...", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
			return;
		}
		try
		{
			PemReader pemReader = new PemReader(new StringReader(privateKey));
			// A traditional "RSA PRIVATE KEY" is read as a key pair, whose private half is taken. Any
			// other object that is not RsaPrivateCrtKeyParameters fails this cast and is reported as
			// an invalid private key.
			object privateKeyObject = pemReader.ReadObject();
			RSAParameters privateKeyParameters = DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters)(privateKeyObject is AsymmetricCipherKeyPair keyPair ? keyPair.Private : privateKeyObject));
			privateKeyRsa.ImportParameters(privateKeyParameters);
		}
		catch
		{
			MessageBox.Show("ساختار کلید خصوصی معتبر نمی باشد.", "ساختار کلید...", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
			return;
		}
		// Only the moduli decide the match. Both are turned into Base64 so that == compares their
		// contents rather than array references.
		if (Convert.ToBase64String(publicKeyRsa.ExportParameters(includePrivateParameters: false).Modulus) == Convert.ToBase64String(privateKeyRsa.ExportParameters(includePrivateParameters: false).Modulus))
		{
			MessageBox.Show("کلید خصوصی و عمومی انتخاب شده با هم مطابقت دارند.", "نتیجه بررسی کلیدها", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
		}
		else
		{
			MessageBox.Show("کلید خصوصی و عمومی انتخاب شده با هم مطابقت ندارد.", "نتیجه بررسی کلیدها", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
		}
	}
	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}
	private void InitializeComponent()
	{
		System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GaldaFen.FrmVerifyKeys));
		txtPrivateKey = new System.Windows.Forms.TextBox();
		lblPrivateKey = new System.Windows.Forms.Label();
		txtPublicKey = new System.Windows.Forms.TextBox();
		lblPublicKey = new System.Windows.Forms.Label();
		btnReadPrivateKeyFromFile = new System.Windows.Forms.Button();
		btnReadPublicKeyFromFile = new System.Windows.Forms.Button();
		btnVerify = new System.Windows.Forms.Button();
		openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
		SuspendLayout();
		txtPrivateKey.Location = new System.Drawing.Point(14, 31);
		txtPrivateKey.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
		txtPrivateKey.Multiline = true;
		txtPrivateKey.Name = "txtPrivateKey";
		txtPrivateKey.Size = new System.Drawing.Size(732, 160);
		txtPrivateKey.TabIndex = 4;
		lblPrivateKey.AutoSize = true;
		lblPrivateKey.Location = new System.Drawing.Point(14, 7);
		lblPrivateKey.Name = "lblPrivateKey";
		lblPrivateKey.Size = new System.Drawing.Size(98, 20);
		lblPrivateKey.TabIndex = 3;
		lblPrivateKey.Text = "کلید خصوصی:";
		txtPublicKey.Location = new System.Drawing.Point(14, 223);
		txtPublicKey.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
		txtPublicKey.Multiline = true;
		txtPublicKey.Name = "txtPublicKey";
		txtPublicKey.Size = new System.Drawing.Size(732, 160);
		txtPublicKey.TabIndex = 6;
		lblPublicKey.AutoSize = true;
		lblPublicKey.Location = new System.Drawing.Point(14, 199);
		lblPublicKey.Name = "lblPublicKey";
		lblPublicKey.Size = new System.Drawing.Size(90, 20);
		lblPublicKey.TabIndex = 5;
		lblPublicKey.Text = "کلید عمومی:";
		btnReadPrivateKeyFromFile.AutoSize = true;
		btnReadPrivateKeyFromFile.Location = new System.Drawing.Point(14, 400);
		btnReadPrivateKeyFromFile.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
		btnReadPrivateKeyFromFile.Name = "btnReadPrivateKeyFromFile";
		btnReadPrivateKeyFromFile.Size = new System.Drawing.Size(202, 33);
		btnReadPrivateKeyFromFile.TabIndex = 17;
		btnReadPrivateKeyFromFile.Text = "خواندن کلید  خصوصی از فایل";
		btnReadPrivateKeyFromFile.UseVisualStyleBackColor = true;
		btnReadPrivateKeyFromFile.Click += new System.EventHandler(btnReadPrivateKeyFromFile_Click);
		btnReadPublicKeyFromFile.AutoSize = true;
		btnReadPublicKeyFromFile.Location = new System.Drawing.Point(222, 400);
		btnReadPublicKeyFromFile.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
		btnReadPublicKeyFromFile.Name = "btnReadPublicKeyFromFile";
		btnReadPublicKeyFromFile.Size = new System.Drawing.Size(194, 33);
		btnReadPublicKeyFromFile.TabIndex = 18;
		btnReadPublicKeyFromFile.Text = "خواندن کلید  عمومی از فایل";
		btnReadPublicKeyFromFile.UseVisualStyleBackColor = true;
		btnReadPublicKeyFromFile.Click += new System.EventHandler(btnReadPublicKeyFromFile_Click);
		btnVerify.AutoSize = true;
		btnVerify.Image = GaldaFen.Properties.Resources.CheckKey;
		btnVerify.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
		btnVerify.Location = new System.Drawing.Point(427, 400);
		btnVerify.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
		btnVerify.Name = "btnVerify";
		btnVerify.Size = new System.Drawing.Size(145, 38);
		btnVerify.TabIndex = 19;
		btnVerify.Text = "بررسی کلید";
		btnVerify.TextAlign = System.Drawing.ContentAlignment.TopCenter;
		btnVerify.UseVisualStyleBackColor = true;
		btnVerify.Click += new System.EventHandler(btnVerify_Click);
		openFileDialog1.FileName = "openFileDialog1";
		base.AutoScaleDimensions = new System.Drawing.SizeF(8f, 20f);
		base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		base.ClientSize = new System.Drawing.Size(760, 449);
		base.Controls.Add(btnVerify);
		base.Controls.Add(btnReadPublicKeyFromFile);
		base.Controls.Add(btnReadPrivateKeyFromFile);
		base.Controls.Add(txtPublicKey);
		base.Controls.Add(lblPublicKey);
		base.Controls.Add(txtPrivateKey);
		base.Controls.Add(lblPrivateKey);
		base.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
		base.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
		base.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
		base.MaximizeBox = false;
		base.Name = "FrmVerifyKeys";
		RightToLeft = System.Windows.Forms.RightToLeft.Yes;
		RightToLeftLayout = true;
		base.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
		Text = "بررسی کلید خصوصی و عمومی";
		ResumeLayout(false);
		PerformLayout();
	}
}
