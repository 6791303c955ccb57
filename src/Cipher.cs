/*
 * XORs the first len bytes of source in place, cycling through key byte by byte.
 */
namespace HideMe {
	public class Cipher {
		public static void cipher(byte[] source, int len, byte[] key) {
			int key_len = key.Length;
			int i = 0, k = 0;
			while (i < len) {
				source[i] = (byte)(source[i] ^ key[k]);
				++i; ++k;
				if (k == key_len) k = 0;
			}
		}
	}
}
