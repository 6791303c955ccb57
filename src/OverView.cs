/*
 * The top panel shows a LogoView until ShowAccountStatus swaps in the hidden AccountStatusView.
 * Its height is the parent's height times AppForm.OverviewHeightRatio. The VPN methods only
 * forward to the status view, which exists only after InitLayout has run.
 */
using System.Drawing;
using System.Windows.Forms;


namespace HideMe {
	public class OverView : Panel {

		private LogoView logoView;
		private AccountStatusView statusView;

		protected override void InitLayout() {
			base.InitLayout();
			this.BackColor = Color.FromArgb(44, 90, 169);
			logoView = new LogoView();
			Controls.Add(logoView);
			statusView = new AccountStatusView();
			statusView.Visible = false;
			Controls.Add(statusView);
		}

		public override void Refresh() {
			base.Refresh();
			this.SetBounds(0, 0, Parent.Width, (int) (Parent.Height * AppForm.OverviewHeightRatio));
			logoView.Refresh();
			statusView.Refresh();
		}

		public void ShowAccountStatus() {
			logoView.Visible = false;
			statusView.Visible = true;
			statusView.Refresh();
		}

		public bool isVpnRunning() { 
			return statusView.isVpnRunning();
		}

		public void startVpn() {
			statusView.startVpn();
		}

		public void stopVpn() {
			statusView.stopVpn();
		}

	}
}
