/*
 * These tests check HideMeBase64 against hand-worked values through both its string form and its
 * byte-buffer form. They also check that Cipher repeats its key across the data and undoes itself
 * when applied twice.
 */
using System.Linq;
using System.Text;
using Xunit;

namespace HideMe.Tests {
	public class CodecTests {

		// Worked out by hand on HideMe's alphabet 0-9 A-Z a-z + -: "Man" is 19 22 5 46.
		[Theory]
		[InlineData("M", "JG==")]
		[InlineData("Ma", "JM4=")]
		[InlineData("Man", "JM5k")]
		public void Base64EncodesAndDecodesBothForms(string plain, string encoded) {
			Assert.Equal(encoded, HideMeBase64.Encode(plain));
			Assert.Equal(plain, HideMeBase64.Decode(encoded));

			byte[] bytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(plain);
			// Eight bytes are enough here, since at most three input bytes give four characters.
			byte[] b64 = new byte[8], back = new byte[8];
			int b64len = 0, backlen = 0;
			HideMeBase64.Encode(bytes, bytes.Length, b64, ref b64len);
			Assert.Equal(encoded, Encoding.ASCII.GetString(b64, 0, b64len));
			HideMeBase64.Decode(b64, b64len, back, ref backlen);
			Assert.Equal(bytes, back.Take(backlen).ToArray());
		}

		[Fact]
		public void CipherWrapsTheKeyAndUndoesItself() {
			byte[] data = { 1, 2, 3, 4, 5 };
			Cipher.cipher(data, 5, new byte[] { 0xF0, 0x0F });
			// The two-byte key repeats and is combined by XOR: 1^F0 = F1, 2^0F = 0D, 3^F0 = F3.
			Assert.Equal(new byte[] { 0xF1, 0x0D, 0xF3, 0x0B, 0xF5 }, data);
			Cipher.cipher(data, 5, new byte[] { 0xF0, 0x0F });
			Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, data);
		}
	}
}
