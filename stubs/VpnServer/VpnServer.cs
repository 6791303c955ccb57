// Stand-in for HideMe's VPN servers: serves the protocol HidemeClient speaks, over UDP on every port
// of HidemeClient.ports, at each host address given. Usage: VpnServer.exe USER PASSWORD HOST...
// AUTH with this account gets a private IP in GATEWAY's subnet and a session id; DATA carrying an
// ICMP echo request is answered with the echo reply; other packets are dropped.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace HideMe {
	class VpnServer {

		const string GATEWAY = "10.8.0.1";
		const string PRIVATE_IP = "10.8.0.2";

		static string user, password;
		static Dictionary<IPEndPoint, byte[]> sessions = new Dictionary<IPEndPoint, byte[]>();

		static void Main(string[] args) {
			user = args[0];
			password = args[1];
			int[] ports = (int[]) typeof(HidemeClient).GetField("ports", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(new HidemeClient());
			for (int i = 2; i < args.Length; i++) {
				foreach (int port in ports) {
					UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Parse(args[i]), port));
					new Thread(() => Serve(udp)).Start();
				}
			}
			Console.WriteLine("serving");
		}

		static void Serve(UdpClient udp) {
			byte[] packet = new byte[10240], reply = new byte[10240];
			int len = 0, reply_len = 0;
			while (true) {
				IPEndPoint client = null;
				byte[] rec = udp.Receive(ref client);
				HideMeBase64.Decode(rec, rec.Length, packet, ref len);
				int i = 0;
				string word = Word(packet, ref i);
				if (word == "AUTH") {
					string answer = "AUTH FAIL";
					if (Word(packet, ref i) == user && Word(packet, ref i) == password) {
						string session = Guid.NewGuid().ToString("N");
						lock (sessions) sessions[client] = Encoding.ASCII.GetBytes(session);
						answer = "AUTH OK " + PRIVATE_IP + " " + GATEWAY + " " + GATEWAY + " " + session;
					}
					rec = Encoding.ASCII.GetBytes(HideMeBase64.Encode(answer));
					udp.Send(rec, rec.Length, client);
				} else if (word == "DATA") {
					byte[] key;
					lock (sessions) sessions.TryGetValue(client, out key);
					if (key == null) continue;
					Word(packet, ref i);
					int data_len = int.Parse(Word(packet, ref i));
					byte[] ip = new byte[data_len];
					Buffer.BlockCopy(packet, i, ip, 0, data_len);
					Cipher.cipher(ip, data_len, key);
					int icmp = (ip[0] & 0x0F) * 4;
					if (ip[0] >> 4 != 4 || ip[9] != 1 || ip[icmp] != 8) continue;
					// The echo reply: addresses swapped, type 0, and the checksum raised by what the type lost.
					for (int b = 12; b < 16; b++) {
						byte t = ip[b]; ip[b] = ip[b + 4]; ip[b + 4] = t;
					}
					ip[icmp] = 0;
					int sum = (ip[icmp + 2] << 8 | ip[icmp + 3]) + 0x0800;
					sum = (sum & 0xFFFF) + (sum >> 16);
					ip[icmp + 2] = (byte) (sum >> 8);
					ip[icmp + 3] = (byte) sum;
					Cipher.cipher(ip, data_len, key);
					byte[] head = Encoding.ASCII.GetBytes("DATA " + data_len + " ");
					Buffer.BlockCopy(head, 0, packet, 0, head.Length);
					Buffer.BlockCopy(ip, 0, packet, head.Length, data_len);
					HideMeBase64.Encode(packet, head.Length + data_len, reply, ref reply_len);
					udp.Send(reply, reply_len, client);
				}
			}
		}

		static string Word(byte[] packet, ref int i) {
			int start = i;
			while (packet[i] != ' ') i++;
			return Encoding.ASCII.GetString(packet, start, i++ - start);
		}
	}
}
