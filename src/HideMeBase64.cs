/*
 * Converts text and byte buffers to and from a Base64-style form with its own 64-character
 * alphabet and '=' padding. Every three input bytes become four alphabet characters, and a short
 * final group is padded. The string overloads use each char's low byte as the input byte. The byte
 * overloads fill caller-supplied buffers and report the written length through a ref argument. The
 * decoders read four characters per pass and stop at the first padding character.
 */
using System;
using System.Text;

namespace HideMe {
	public class HideMeBase64 {
		/// <summary>
		/// Each character's position here is the 6-bit value it stands for; encoders index it and
		/// decoders search it, so reordering it changes every encoded message.
		/// </summary>
		static String codeString = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz+-";

		static char padchar = '=';
		static char[] codes = codeString.ToCharArray();

		public static String Encode(String buff) {
			int i = 0;
			int total = buff.Length;
			StringBuilder builder = new StringBuilder();
			while (i < total) {
				char temp = buff[i];
				builder.Append(codes[(temp & 0xFC) >> 2]);

				++i;
				char temp1 = i < total ? buff[i] : '\0';
				// With one byte left, only 12 bits are emitted and two pads follow; for example,
				// "A" (0x41) yields indices 16 and 16, so the output is "GG==".
				builder.Append(codes[((temp & 0x03) << 4) | ((temp1 & 0xF0) >> 4)]);

				if (i >= total) {
					builder.Append(padchar);
					builder.Append(padchar);
					break;
				}

				++i;
				char temp2 = i < total ? buff[i] : '\0';
				builder.Append(codes[((temp1 & 0x0F) << 2) | ((temp2 & 0xC0) >> 6)]);

				if (i >= total) {
					builder.Append(padchar);
					break;
				}
				builder.Append(codes[(temp2 & 0x3F)]);
				++i;
			}

			return builder.ToString();
		}

		/// <summary>
		/// dest must hold 4 * ceil(bufflen / 3) bytes; destlen is reset to zero and ends as the
		/// count written.
		/// </summary>
		public static void Encode(byte[] buff, int bufflen, byte[] dest, ref int destlen) {
			byte pad = (byte)padchar;
			byte[] cs = Encoding.ASCII.GetBytes(codeString);
			int i = 0;
			destlen = 0;
			while (i < bufflen) {
				byte temp = buff[i];
				dest[destlen++] = cs[(temp & 0xFC) >> 2];

				++i;
				byte temp1 = i < bufflen ? buff[i] : (byte)0;
				dest[destlen++] = cs[((temp & 0x03) << 4) | ((temp1 & 0xF0) >> 4)];

				if (i >= bufflen) {
					dest[destlen++] = pad;
					dest[destlen++] = pad;
					break;
				}

				++i;
				byte temp2 = i < bufflen ? buff[i] : (byte)0;
				dest[destlen++] = cs[((temp1 & 0x0F) << 2) | ((temp2 & 0xC0) >> 6)];

				if (i >= bufflen) {
					dest[destlen++] = pad;
					break;
				}
				dest[destlen++] = cs[temp2 & 0x3F];
				++i;
			}
		}

		public static String Decode(String buff) {
			int i = 0;
			int total = buff.Length;
			StringBuilder builder = new StringBuilder();
			char a, b, c, d;
			int idx_1, idx_2, idx_3, idx_4;
			while (i < total) {
				a = buff[i++];
				b = buff[i++];
				c = buff[i++];
				d = buff[i++];
				idx_1 = codeString.IndexOf(a);
				idx_2 = codeString.IndexOf(b);
				// 65 lies outside the 0..63 alphabet range and marks a padding slot, so the group
				// stops after the bytes it still carries.
				idx_3 = c == padchar ? 65 : codeString.IndexOf(c);
				idx_4 = d == padchar ? 65 : codeString.IndexOf(d);
				builder.Append((char)((idx_1 & 0x3F) << 2 | ((idx_2 & 0x30) >> 4)));
				if (idx_3 == 65) break;
				builder.Append((char)(((idx_2 & 0x0F) << 4) | ((idx_3 & 0x3C) >> 2)));
				if (idx_4 == 65) break;
				builder.Append((char)(((idx_3 & 0x3) << 6) | (idx_4 & 0x3F)));
			}
			return builder.ToString();
		}

		public static void Decode(byte[] b64, int b64len, byte[] buff, ref int bufflen) {

			byte a, b, c, d, pad = (byte)padchar;
			byte[] cs = Encoding.ASCII.GetBytes(codeString);
			int i = 0, idx_1, idx_2, idx_3, idx_4;
			bufflen = 0;
			while (i < b64len) {
				a = b64[i++];
				b = b64[i++];
				c = b64[i++];
				d = b64[i++];
				idx_1 = Array.FindIndex(cs, x => x == a);
				idx_2 = Array.FindIndex(cs, x => x == b);
				idx_3 = c == pad ? 65 : Array.FindIndex(cs, x => x == c);
				idx_4 = d == pad ? 65 : Array.FindIndex(cs, x => x == d);
				buff[bufflen++] = (byte)((idx_1 & 0x3F) << 2 | ((idx_2 & 0x30) >> 4));
				if (idx_3 == 65) break;
				buff[bufflen++] = (byte)(((idx_2 & 0x0F) << 4) | ((idx_3 & 0x3C) >> 2));
				if (idx_4 == 65) break;
				buff[bufflen++] = (byte)(((idx_3 & 0x3) << 6) | (idx_4 & 0x3F));
			}
		}
	}
}
