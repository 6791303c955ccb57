/*
 * xUnit tests drive the real AppForm: they check its layout and first texts, connect it through a
 * local server process, ping the tunnel's gateway, and check recovery from a refused login.
 * Parallel runs are turned off because the tests share server ports, the tunnel adapter and the
 * gateway address. Each networked test starts VpnServer.exe under mono, waits until it is serving,
 * and kills it in a finally block.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HideMe.Tests {
	// Runs as stubs/run.sh test runs it: as root in the namespace "hideme", with the stand-ins loaded, on a display.
	public class AppFormTests {

		/// <summary>
		/// The gateway address the server hands out; a ping to it is answered only through a
		/// working tunnel.
		/// </summary>
		const string GATEWAY = "10.8.0.1";

		[Fact]
		public void StartShowsLogoUsageAndConnectAndLaysOutOnResize() {
			using (AppForm form = new AppForm()) {
				form.Show();
				OverView overView = form.Controls.OfType<OverView>().Single();
				LogoView logoView = overView.Controls.OfType<LogoView>().Single();
				Assert.True(logoView.Visible);
				Assert.Equal("Press Connect to start the VPN", logoView.Controls.OfType<Label>().Single().Text);
				Assert.Equal(96, logoView.Controls.OfType<PictureBox>().Single().Image.Width);
				Assert.Equal("Connect", form.Controls.OfType<Button>().Single().Text);

				// Setting the height fires Resize, which lays the window out again; for 700 the
				// overview is expected to be 525 high.
				form.Height = 700;
				Assert.Equal((int) (700 * AppForm.OverviewHeightRatio), overView.Height);
				Assert.Equal(overView.Height, logoView.Height);
			}
		}

		[Fact]
		public void ConnectTunnelsPingsAndDisconnectOrCloseEndsThem() {
			Process server = StartServer("example_user");
			try {
				using (AppForm form = new AppForm()) {
					form.Show();
					Button button = form.Controls.OfType<Button>().Single();
					OverView overView = form.Controls.OfType<OverView>().Single();
					Label status = overView.Controls.OfType<AccountStatusView>().Single().Controls.OfType<Label>().Single();
					button.PerformClick();
					Assert.Equal("Disconnect", button.Text);
					Assert.Equal("Country: nl\nVPN is on", status.Text);
					Assert.True(Ping(60));
					Assert.Equal(1, ConnectedUdpSockets());

					button.PerformClick();
					Assert.Equal("Connect", button.Text);
					Assert.Equal("Country: nl\nVPN is off", status.Text);
					Assert.False(overView.isVpnRunning());
					// A short ping is used here because, once disconnected, the gateway must stop
					// answering at once.
					Assert.False(Ping(2));

					button.PerformClick();
					Assert.True(Ping(60));
					// Closing with the VPN running must stop it through OnFormClosing.
					form.Close();
					Assert.False(overView.isVpnRunning());
					Assert.False(Ping(2));
				}
			}
			finally { server.Kill(); }
		}

		[Fact]
		public void RefusedLoginOpensNoTunnelUntilAnotherServerAccepts() {
			// Only 127.0.0.2 is served at first, and it refuses; the others' ports are closed.
			Process refusing = StartServer("other_user", "127.0.0.2"), server = null;
			try {
				using (AppForm form = new AppForm()) {
					form.Show();
					Button button = form.Controls.OfType<Button>().Single();
					button.PerformClick();
					// With only a refusing server reachable, no ping may get through, and the
					// adapter named from the tap device must not exist.
					Assert.False(Ping(30));
					string adapter = Tap.HumanName(Tap.GetDeviceGuid());
					Assert.DoesNotContain(NetworkInterface.GetAllNetworkInterfaces(), n => n.Name == adapter);

					// Disconnect and connect again: 127.0.0.2 still refuses first, the others accept.
					server = StartServer("example_user", "127.0.0.3 127.0.0.4");
					button.PerformClick();
					button.PerformClick();
					Assert.True(Ping(60));
				}
			}
			finally {
				refusing.Kill();
				if (server != null) server.Kill();
			}
		}

		/// <summary>
		/// Starts the server from the test output folder with the given user, the fixed password
		/// and space-separated hosts, then blocks until it prints "serving", which it does only
		/// after every socket is bound.
		/// </summary>
		static Process StartServer(string user, string hosts = "127.0.0.2 127.0.0.3 127.0.0.4") {
			string exe = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "VpnServer.exe");
			ProcessStartInfo info = new ProcessStartInfo("mono", exe + " " + user + " example_password " + hosts);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			Process server = Process.Start(info);
			Assert.Equal("serving", server.StandardOutput.ReadLine());
			return server;
		}

		// The namespace's UDP sockets that are connected to a peer: those HidemeClient keeps open.
		static int ConnectedUdpSockets() {
			// This skips the header line and reads the third column, rem_address, which is all
			// zeros for a socket with no peer.
			return File.ReadAllLines("/proc/net/udp").Skip(1).Count(line => line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries)[2] != "00000000:0000");
		}

		// Pings the tunnel's gateway for some seconds, keeping the window's messages going, until it answers.
		static bool Ping(int seconds) {
			// Each round sends one echo with a one-second wait and then sleeps 200 ms, so a
			// 60-second budget allows about fifty attempts.
			for (Stopwatch watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < seconds; Thread.Sleep(200)) {
				Application.DoEvents();
				Process ping = Process.Start("ping", "-c 1 -W 1 " + GATEWAY);
				ping.WaitForExit();
				if (ping.ExitCode == 0) return true;
			}
			return false;
		}
	}
}
