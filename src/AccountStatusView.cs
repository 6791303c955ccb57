/*
 * A panel that owns the VPN client and shows the configured country and whether the VPN is on,
 * centred in its parent. startVpn creates the client and stopVpn drops it, and a non-null client
 * is what counts as running; both refresh the label afterwards.
 */
using System.Drawing;
using System.Windows.Forms;


namespace HideMe {
	public class AccountStatusView : Panel {

		private Label label;
		private HidemeClient client;

		protected override void InitLayout() {
			base.InitLayout();
			label = new Label();
			label.AutoSize = true;
			label.ForeColor = Color.FromArgb(241, 241, 241);
			label.Font = new Font("Georgia", 13.0f, FontStyle.Bold|FontStyle.Italic);
			Controls.Add(label);
		}

		public override void Refresh() {
			base.Refresh();
			// This needs a parent: the panel fills it, and the label is centred, so a label 120
			// wide in a parent 400 wide lands at x 140.
			SetBounds(0, 0, Parent.Width, Parent.Height);
			label.Text = "Country: " + Account.LoadCountry() + "\nVPN is " + (isVpnRunning() ? "on" : "off");
			label.SetBounds((Parent.Width - label.PreferredWidth) / 2, (Parent.Height - label.PreferredHeight) / 2, label.Width, label.Height);
		}

		public void startVpn() {
			client = new HidemeClient();
			client.PrepareVpn();
			Refresh();
		}

		public void stopVpn() {
			client.Stop();
			client = null;
			Refresh();
		}

		public bool isVpnRunning() {
			return client != null;
		}

	}
}
