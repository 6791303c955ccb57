/*
 * Runs a UDP VPN session. PrepareVpn keeps hosts of the stored country from a JSON list, then
 * sends an encoded AUTH message from a separate UdpClient to every kept host on every listed port.
 * One BackgroundWorker per socket waits for a reply; the first OK reply sets udp and the session
 * fields under lock_udpclients, and its completion closes the other sockets and opens the tunnel.
 * Two threads then relay traffic between tun and udp, XORing payloads with the sessID bytes and
 * encoding whole messages with HideMeBase64.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Text;
using System.ComponentModel;

namespace HideMe {
	public class HidemeClient {

		private List<String> hosts = null;
		private FileStream tun;
		private UdpClient udp = null;
		private List<UdpClient> udpclients = new List<UdpClient>();

		private int[] ports = { 22, 58, 9000, 9001, 9002, 9003, 9004, 9005 };

		private String publicIP = null;
		private String privateIP = null;
		private String dns1 = null;
		private String dns2 = null;
		private String sessID = null;

		object lock_udpclients = new Object();

		private bool connected = false;
        
        public HidemeClient() {
			
		}

		/// <summary>
		/// Only the first OK reply wins, because later replies see udp already set; a non-OK reply
		/// leaves udp null so another socket can still win. Reply fields 2 to 5 give the private
		/// address, two DNS servers and the session id.
		/// </summary>
		private void setUdpClient(UdpClient arg, UdpReceiveResult result) {
			lock (lock_udpclients) {
				if (udp == null) {
					string[] auth_data = HideMeBase64.Decode(Encoding.ASCII.GetString(result.Buffer)).Split(' ');
					if (!auth_data[1].Equals("OK")) {
						this.connected = false;
						return;
					}
					privateIP = auth_data[2];
					dns1 = auth_data[3];
					dns2 = auth_data[4];
					sessID = auth_data[5];
					publicIP = result.RemoteEndPoint.Address.ToString();
					udp = arg;
					connected = true;
				}
			}
		}
		
		
		 public void PrepareVpn() {
			GetHosts();
			Auth();		
		}

		
		private void Auth() {
			Random rd = new Random();
			// Removes random entries until at most three hosts remain, so at most 3 × 8 = 24
			// sockets are opened.
			while (hosts.Count > 3) {
				var randomIndex = rd.Next(0, hosts.Count);
				hosts.RemoveAt(randomIndex);
			}
			string user = Account.LoadUser(), password = Account.LoadPassword();
			foreach (string IP in hosts) {
				foreach (int port in ports) {
					try {
						IPAddress serverAddr = IPAddress.Parse(IP);
						UdpClient udpTemp = new UdpClient();
						// The socket is added before Connect, so Stop and the winner's cleanup
						// close it even if a later step throws.
						udpclients.Add(udpTemp);
						udpTemp.Connect(serverAddr, port);
						string auth_msg = "AUTH " + user + " " + password + " " + IP + " ";
						byte[] bytes_auth_msg = Encoding.ASCII.GetBytes(HideMeBase64.Encode(auth_msg));
						udpTemp.Send(bytes_auth_msg, bytes_auth_msg.Length);
						
						BackgroundWorker worker = new BackgroundWorker();
						worker.DoWork += new DoWorkEventHandler(worker_DoWork);
						worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
						worker.RunWorkerAsync(udpTemp);
					}
					catch (Exception) { continue; }
				}
			}
		}

		void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
			// Only the worker whose socket became udp after a successful auth closes the rest and
			// opens the tunnel; losing or failed workers do nothing.
			if (e.Error == null && (e.Result as UdpClient) == udp && connected) {
				foreach (UdpClient other in udpclients) if (other != udp) other.Close();
				OpenTunnel();
			}
		}

		void worker_DoWork(object sender, DoWorkEventArgs e) {
			UdpClient argUdp = e.Argument as UdpClient;
			// Blocks this worker until a datagram arrives; if the socket is closed first, the
			// exception surfaces as e.Error.
			var result = argUdp.ReceiveAsync();
			setUdpClient(argUdp, result.Result);
			e.Result = argUdp;
		}
		
		private void GetHosts() {
			string country = Account.LoadCountry();
            string cloud = Account.LoadCloud();

            var jsonSerializer = new JavaScriptSerializer();
            // cloud is read as a JSON array of objects with country and host keys; each entry
            // whose country equals the stored one contributes its host.
            object[] obj = jsonSerializer.Deserialize<object[]>(cloud);
            hosts = new List<string>();

            foreach (Dictionary<string, object> dic in obj) {
                object host_country;
                dic.TryGetValue("country", out host_country);
                object host_ip;
                dic.TryGetValue("host", out host_ip);

                if (host_country.ToString().Equals(country))
                {
                    hosts.Add(host_ip.ToString());
                }
            }
		}

		public void Stop() {
			foreach (UdpClient udpTemp in udpclients) udpTemp.Close();
			if (tun != null) tun.Close();
		}

		private void OpenTunnel() {
			try {
				tun = Tap.OpenTun(privateIP, publicIP);
				Thread thdTun = new Thread(new ThreadStart(ReadTap));
				Thread thdUdp = new Thread(new ThreadStart(ReadUdp));
				thdTun.Start();
				thdUdp.Start();
			}
			catch (Exception) { connected = false; }
		}
		
		private void ReadTap() {
			int BuflMax = 10240; byte[] pBuff = new byte[BuflMax]; int Read_len = 0;
			byte[] session = Encoding.ASCII.GetBytes(sessID);
		
			byte[] packet = new byte[BuflMax];
			byte[] send_data = new byte[BuflMax];
			int b64_encode_len = 0;
			while (true) {
				try {
					Read_len = tun.ReadAsync(pBuff, 0, BuflMax).Result;
					if (Read_len <= 0) break;
					Cipher.cipher(pBuff, Read_len, session);
					
					// Layout before encoding: DATA, the private address and the payload length in
					// decimal, each followed by a space, then the XORed payload bytes.
					String header = "DATA " + privateIP + " " + Read_len + " ";
					byte[] bytes = Encoding.ASCII.GetBytes(header);
					Buffer.BlockCopy(bytes, 0, packet, 0, bytes.Length);
					Buffer.BlockCopy(pBuff, 0, packet, bytes.Length, Read_len);
					HideMeBase64.Encode(packet, bytes.Length + Read_len, send_data, ref b64_encode_len);
					udp.Send(send_data, b64_encode_len);
				}
				catch (Exception) { break; }
			}
		}

		private void ReadUdp() {
			
			int BuflMax = 10240;
			byte[] pBuff = new byte[BuflMax]; int Read_len = 0;
			
			byte[] command = new byte[10]; int len_start_idx = 0; int command_len = 0;
			byte[] decode_data = new byte[BuflMax]; int decoded_data_len = 0; int data_start_idx = 0;
			
			byte[] session = Encoding.ASCII.GetBytes(sessID);

			while (true) {
				try {
					var result = udp.ReceiveAsync();
					byte[] rec = result.Result.Buffer;
					HideMeBase64.Decode(rec, rec.Length, pBuff, ref Read_len);
					int i = 0;
					while (pBuff[i++] != ' ') { }
					command_len = i - 1;
					Buffer.BlockCopy(pBuff, 0, command, 0, command_len);
					String str = new string(Encoding.ASCII.GetChars(command, 0, command_len));
					if (str.Equals("BYE")) { continue; }
						
					if (str.Equals("DATA")) {
						len_start_idx = i;
						while (pBuff[i++] != ' ') { }
						// The parsed span includes the length's trailing space, which int.Parse
						// accepts; for example, in "DATA 42 xyz" command_len is 4, the span "42 "
						// starts at 5, and the payload starts at 8.
						decoded_data_len = int.Parse(new string(Encoding.ASCII.GetChars(pBuff, command_len + 1, i - len_start_idx)));
						data_start_idx = i;
						Buffer.BlockCopy(pBuff, data_start_idx, decode_data, 0, decoded_data_len);
						Cipher.cipher(decode_data, decoded_data_len, session);
						tun.WriteAsync(decode_data, 0, decoded_data_len);
					} 
				}
				catch (Exception) {
					// Any failure, including udp being closed by Stop, ends this receive thread.
					break;
				}
			}
		}
	}
}
