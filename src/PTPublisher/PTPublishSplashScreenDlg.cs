/*
 * Shows a borderless splash form on its own thread. Callers set the static Product, Version, Info
 * and Status properties, and a 250 ms timer copies them into the labels, so values set from any
 * thread appear within one tick without Invoke. Start runs StartSynchron on a new thread that
 * blocks in ShowDialog. Stop closes the form on its own thread, then aborts that thread if it is
 * still alive. Unless CancelAllowed is set, closing is refused while DialogResult is not OK.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;


namespace Ixnevik.Apotheke.XTplus.Framework.Util.PTPublisher {

	public sealed class PTPublishSplashScreenDlg : Form {

		static PTPublishSplashScreenDlg _splashDialog = null;
		static Thread _thread = null;

		public static string Product { get; set; } = "";
		public static string Version { get; set; } = "";
		public static string Info { get; set; } = "";
		public static string Status { get; set; } = "";
		public static bool CancelAllowed { get; set; } = false;

		private Label lbStatusMessage;
		private Label lbInfoMessage;
		private System.Windows.Forms.Timer checkForCloseTimer;
		private Label lbProduct;
		private PictureBox P1;
		private Label lbVersion;
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// If the icon or background image cannot be loaded, the exception is swallowed and the
		/// form shows without them.
		/// </summary>
		private PTPublishSplashScreenDlg(byte[] splashScreenBackground) {
			InitializeComponent();
			RefreshGui();
			try {
				var startupPath = Assembly.GetEntryAssembly()?.Location;
				if (startupPath != null) {
					Icon = ExtractAssociatedIcon(startupPath);
				}
				BackgroundImage = Image.FromStream(new System.IO.MemoryStream(splashScreenBackground));
				BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
			} catch {
			}
		}


		/// <summary>
		/// Exceptions on the splash thread are swallowed, so a failing splash never reaches the
		/// caller.
		/// </summary>
		public static void Start(byte[] splashScreenBackground) {
			_thread = new Thread(() => {
				try {
					StartSynchron(splashScreenBackground);
				}
				catch {
				}
			}) {
				Priority = ThreadPriority.Normal
			};
			_thread.Start();
		}

		public static DialogResult StartSynchron(byte[] splashScreenBackground) {
			_splashDialog = new PTPublishSplashScreenDlg(splashScreenBackground);
			return _splashDialog.ShowDialog();
		}

		void CheckTimerTick(object sender, EventArgs e) {
			RefreshGui();
		}

		void RefreshGui() {
			lbStatusMessage.Text = Status;
			lbInfoMessage.Text = Info;
			lbVersion.Text = Version;
			lbProduct.Text = Product;
			this.Text = Product;
		}

		public static void Stop() {
			var splashDialog = _splashDialog;
			// If the handle does not exist yet, Invoke is skipped and only the thread abort below
			// applies.
			if (splashDialog != null && splashDialog.IsHandleCreated) {
				// Sets DialogResult to OK before Close, which lets the Closing handler allow the
				// close.
				splashDialog.Invoke((MethodInvoker)delegate {
					splashDialog.DialogResult = DialogResult.OK;
					splashDialog.Close();
					_splashDialog = null;
				});
			}

			if (_thread != null && _thread.IsAlive) {
				_thread.Abort();
				_thread = null;
				_splashDialog = null;
			}
		}

		public static IWin32Window GetWindow() {
			return _splashDialog;
		}

		void PTPublishSplashScreenDlg_Closing(object sender, CancelEventArgs e) {
			if (!CancelAllowed) {
				// Closing is cancelled for any DialogResult other than OK.
				e.Cancel = !(DialogResult == DialogResult.OK);
			}
		}


		static Icon ExtractAssociatedIcon(string path) {
			try {
				var sb = new System.Text.StringBuilder(path);
				// Zero means no icon was found, and null is returned.
				var iconHandle = ExtractAssociatedIcon(IntPtr.Zero, sb, out ushort _);
				if (iconHandle != IntPtr.Zero) {
					// The clone is returned because the wrapper from FromHandle is disposed when
					// the using block ends.
					using (var icon = Icon.FromHandle(iconHandle)) {
						return (Icon)icon.Clone();
					}
				}
			} catch {
			}
			return null;
		}

		[DllImport("shell32.dll")]
		static extern IntPtr ExtractAssociatedIcon(IntPtr hInst, System.Text.StringBuilder lpIconPath, out ushort lpiIcon);

		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			this.lbStatusMessage = new System.Windows.Forms.Label();
			this.lbInfoMessage = new System.Windows.Forms.Label();
			this.checkForCloseTimer = new System.Windows.Forms.Timer(this.components);
			this.lbProduct = new System.Windows.Forms.Label();
			this.P1 = new System.Windows.Forms.PictureBox();
			this.lbVersion = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.P1)).BeginInit();
			this.SuspendLayout();
			// 
			// lbStatusMessage
			// 
			this.lbStatusMessage.BackColor = System.Drawing.Color.Transparent;
			this.lbStatusMessage.Location = new System.Drawing.Point(34, 297);
			this.lbStatusMessage.Name = "lbStatusMessage";
			this.lbStatusMessage.Size = new System.Drawing.Size(375, 23);
			this.lbStatusMessage.TabIndex = 0;
			this.lbStatusMessage.Text = "StatusMessage";
			this.lbStatusMessage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// lbInfoMessage
			// 
			this.lbInfoMessage.BackColor = System.Drawing.Color.Transparent;
			this.lbInfoMessage.Location = new System.Drawing.Point(34, 320);
			this.lbInfoMessage.Name = "lbInfoMessage";
			this.lbInfoMessage.Size = new System.Drawing.Size(375, 23);
			this.lbInfoMessage.TabIndex = 1;
			this.lbInfoMessage.Text = "InfoMessage";
			this.lbInfoMessage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// checkForCloseTimer
			// 
			this.checkForCloseTimer.Enabled = true;
			this.checkForCloseTimer.Interval = 250;
			this.checkForCloseTimer.Tick += new System.EventHandler(this.CheckTimerTick);
			// 
			// lbProduct
			// 
			this.lbProduct.BackColor = System.Drawing.Color.Transparent;
			this.lbProduct.Font = new System.Drawing.Font("Segoe UI", 9.25F);
			this.lbProduct.Location = new System.Drawing.Point(375, 205);
			this.lbProduct.Name = "lbProduct";
			this.lbProduct.Size = new System.Drawing.Size(236, 23);
			this.lbProduct.TabIndex = 4;
			this.lbProduct.Text = "SoftwareVersion";
			this.lbProduct.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// P1
			// 
			this.P1.Location = new System.Drawing.Point(1111, 1111);
			this.P1.Name = "P1";
			this.P1.Size = new System.Drawing.Size(10, 10);
			this.P1.TabIndex = 6;
			this.P1.TabStop = false;
			this.P1.Visible = false;
			// 
			// lbVersion
			// 
			this.lbVersion.BackColor = System.Drawing.Color.Transparent;
			this.lbVersion.Font = new System.Drawing.Font("Segoe UI", 9.25F);
			this.lbVersion.Location = new System.Drawing.Point(375, 225);
			this.lbVersion.Name = "lbVersion";
			this.lbVersion.Size = new System.Drawing.Size(236, 23);
			this.lbVersion.TabIndex = 4;
			this.lbVersion.Text = "Server FQDN";
			this.lbVersion.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// PTPublishSplashScreenDlg
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
			this.ClientSize = new System.Drawing.Size(600, 373);
			this.Controls.Add(this.P1);
			this.Controls.Add(this.lbVersion);
			this.Controls.Add(this.lbProduct);
			this.Controls.Add(this.lbInfoMessage);
			this.Controls.Add(this.lbStatusMessage);
			this.Font = new System.Drawing.Font("Segoe UI", 9.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.ForeColor = System.Drawing.Color.FromArgb(34, 54, 108);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.MaximizeBox = false;
			this.Name = "PTPublishSplashScreenDlg";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.PTPublishSplashScreenDlg_Closing);
			((System.ComponentModel.ISupportInitialize)(this.P1)).EndInit();
			this.ResumeLayout(false);

		}
	}
}
