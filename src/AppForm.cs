/*
 * The main window puts an overview panel above a 120-pixel button that toggles the VPN through the
 * overview and then relabels itself to match. Every resize lays the window out again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;


namespace HideMe {
	public class AppForm : Form {

		public const float OverviewHeightRatio = 0.75f;

		private OverView overView;
		private Button button;

		public AppForm() {
			Text = "HideMe";
			ClientSize = new Size(400, 480);
			overView = new OverView();
			Controls.Add(overView);
			button = new Button();
			button.Text = "Connect";
			button.Click += new EventHandler(button_Click);
			Controls.Add(button);
			Resize += new EventHandler(AppForm_Resize);
			Refresh();
		}

		public override void Refresh() {
			base.Refresh();
			overView.Refresh();
			// This centres the button in the space under the overview: with a client height of
			// 480, an overview 360 high and a button 23 high, y is 360 + (480 − 360 − 23) / 2 =
			// 408.
			int y = overView.Height + (ClientSize.Height - overView.Height - button.Height) / 2;
			button.SetBounds((ClientSize.Width - 120) / 2, y, 120, button.Height);
		}

		void AppForm_Resize(object sender, EventArgs e) {
			Refresh();
		}

		void button_Click(object sender, EventArgs e) {
			if (overView.isVpnRunning()) {
				overView.stopVpn();
			} else {
				overView.ShowAccountStatus();
				overView.startVpn();
			}
			button.Text = overView.isVpnRunning() ? "Disconnect" : "Connect";
		}

		protected override void OnFormClosing(FormClosingEventArgs e) {
			// A running VPN is stopped before the window goes, so closing never leaves the client
			// behind.
			if (overView.isVpnRunning()) overView.stopVpn();
			base.OnFormClosing(e);
		}

	}
}
