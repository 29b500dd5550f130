/*
 * Packs a temporary directory path into a tamper-evident, URL-safe token and unpacks it.
 * ToSecureToken encrypts the path with Triple DES, puts an HMAC-SHA256 of the ciphertext in front,
 * Base64-encodes the result and swaps URL-unsafe characters. ParseSecureToken reverses each step
 * and checks the MAC before decrypting. Both sides derive their keys from GetSecurityKey, which is
 * cached per AppDomain, so without a configured SecurityKey a token parses only in the process
 * that made it.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.UI;
using System.Web.Security;

internal class UploadStateToken {

	public string TempDirectory;
	
	static internal  string ToUrlSafe(string base64str) {
		StringBuilder sb = new StringBuilder(base64str);
		// Base64 never contains '!', so FromUrlSafe restores the text exactly.
		return sb.Replace("+", "!1").Replace("=", "!2").Replace("/", "!3").ToString();
	}

	static internal string FromUrlSafe(string base64str) {
		StringBuilder sb = new StringBuilder(base64str);
		return sb.Replace("!1", "+").Replace("!2", "=").Replace("!3", "/").ToString();
	}
	

	static internal  UploadStateToken ParseSecureToken(string base64str) {
		base64str = FromUrlSafe(base64str);
		string key = GetSecurityKey();
		
		byte[] all = Convert.FromBase64String(base64str);
		byte[] ba;
		using (HMACSHA256 h = new HMACSHA256(Encoding.UTF8.GetBytes(key))) {
			int macLen = h.HashSize / 8;
			// The layout is a 32-byte MAC followed by the ciphertext. Anything no longer than the
			// MAC is rejected.
			if( all.Length <= macLen ) throw new FormatException("Invalid upload token.");
			ba = new byte[all.Length - macLen];
			Buffer.BlockCopy(all, macLen, ba, 0, ba.Length);
			byte[] mac = h.ComputeHash(ba);
			// Differences are collected over every byte rather than stopping at the first
			// mismatch, so timing does not show how many bytes matched.
			int diff = 0;
			for( int i = 0; i < macLen; i++ ) {
				diff |= mac[i] ^ all[i];
			}
			if( diff != 0 ) throw new FormatException("Invalid upload token.");
		}

		return new UploadStateToken(){ TempDirectory = Decrypt( ba , key ) };
		
	}
	
	internal string ToSecureToken() {
		string key = GetSecurityKey();
		
		// A null directory is sent as "", so it parses back as an empty string.
		byte[] ba = Encrypt( TempDirectory == null ? "" : TempDirectory , key);
		byte[] mac;
		using (HMACSHA256 h = new HMACSHA256(Encoding.UTF8.GetBytes(key))) {
			mac = h.ComputeHash(ba);
		}
		byte[] all = new byte[mac.Length + ba.Length];
		Buffer.BlockCopy(mac, 0, all, 0, mac.Length);
		Buffer.BlockCopy(ba, 0, all, mac.Length, ba.Length);

		return ToUrlSafe( Convert.ToBase64String(all) );
		
	}

	public static byte[] Encrypt(string strdat, string strkey) {
		return Encrypt(Encoding.UTF8.GetBytes(strdat), strkey);
	}
	public static byte[] Encrypt(byte[] bsdat, string strkey) {
		MemoryStream stream = new MemoryStream();
		using (ICryptoTransform transform = CreateTDES(strkey).CreateEncryptor()) {
			using (CryptoStream cstream = new CryptoStream(stream, transform, CryptoStreamMode.Write)) {
				cstream.Write(bsdat, 0, bsdat.Length);
				cstream.FlushFinalBlock();
			}
		}
		return stream.ToArray();
	}
	public static string Decrypt(byte[] srcdat, string strkey) {
		// Padded ciphertext is never shorter than its plaintext, so this buffer has room for the
		// plaintext.
		byte[] buf = new byte[srcdat.Length * 2];
		int cnt;
		using (ICryptoTransform transform = CreateTDES(strkey).CreateDecryptor()) {
			using (CryptoStream cstream = new CryptoStream(new MemoryStream(srcdat), transform, CryptoStreamMode.Read)) {
				cnt = cstream.Read(buf, 0, buf.Length);
			}
		}
		return Encoding.UTF8.GetString(buf, 0, cnt);
	}
	public static byte[] DecryptData(byte[] srcdat, string strkey) {
		byte[] buf = new byte[srcdat.Length * 2];
		int cnt;
		using (ICryptoTransform transform = CreateTDES(strkey).CreateDecryptor()) {
			using (CryptoStream cstream = new CryptoStream(new MemoryStream(srcdat), transform, CryptoStreamMode.Read)) {
				cnt = cstream.Read(buf, 0, buf.Length);
			}
		}

		byte[] ret = new byte[cnt];
		Buffer.BlockCopy(buf,0,ret,0,cnt);
		return ret;
	}
	
	/// <summary>
	/// The provider's random Key and IV are fully overwritten by Override, with different masks, so
	/// the same string always yields the same key and IV.
	/// </summary>
	public static TripleDES CreateTDES(string strkey) {
		byte[] seed = Encoding.UTF8.GetBytes(strkey);

		TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();

		byte[] key = tdes.Key;

		byte[] iv  = tdes.IV;

		Override(seed,key,0xf0);	
		Override(seed,iv,0x0f);	
		tdes.Key = key;
		tdes.IV = iv;
		return tdes;
	}

	/// <summary>
	/// The first dst.Length steps set dst[i] to the masked source byte minus i, cycling through the
	/// source. Any further source bytes are folded in by XOR at i mod dst.Length; a 40-byte source
	/// into 24 bytes folds bytes 24 to 39 onto positions 0 to 15.
	/// </summary>
	public static void  Override(byte[] src, byte[] dst, byte mask) {
		int len = Math.Max(src.Length,dst.Length);

		for(int i=0; i < len; i++) {
			byte b = src[ i % src.Length ];
			b ^= mask;
			if( i < dst.Length ) {
				dst[ i   ] = (byte)(b -i);
			} else {
				byte b1 = (byte)(dst[ i % dst.Length ] - i);
				b1 ^= b;
				dst[ i % dst.Length] = b1;
			}
		}
		
	}

	private static string m_hashSecurityKey;
	internal static string GetSecurityKey() {
		if( m_hashSecurityKey == null ) {
			
			string securityKey = UploadHelper.AppSettings["GartaTra.AjaxUploader.SecurityKey"];
			// Without a setting, 32 random bytes are used. Because the result is cached, that
			// random key stays stable for the AppDomain.
			if( UploadHelper.IsNullOrEmpty(securityKey) ) {
				byte[] random = new byte[32];
				new RNGCryptoServiceProvider().GetBytes(random);
				securityKey = Convert.ToBase64String(random);
			} 

			m_hashSecurityKey = FormsAuthentication.HashPasswordForStoringInConfigFile(securityKey,"SHA1");
		}
		return m_hashSecurityKey;
	}

}
