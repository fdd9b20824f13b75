/*
 * Converts between a DER-encoded X.509 RSA SubjectPublicKeyInfo and RSAParameters. CreateParameter
 * walks the nested elements with ReadValue and checks the algorithm bytes. LoadPublicKey wraps it
 * with error handling and uses algorithm as its success flag. CreateASN1PublicKeyInfo builds the
 * same structure again with WriteValue. der, length, algorithm and parameters hold the state of
 * the last load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace QuavoNor
{
	/// <summary>
	/// Encoding rule ASN.1形式の取扱ユーティリティ
	/// </summary>
	class AsnUtil
	{
		private const byte TAG_NONE = 0;
		private const byte TAG_SEQUENCE = 48;
		private const byte TAG_INTEGER = 2;
		private const byte TAG_BITSTRING = 3;
		private const byte TAG_OCTSTR = 4;
		private const byte TAG_NULL = 5;
		private const byte TAG_OID = 6;
		public string algorithm {get;set;}
		public byte [] der{get;set;}

		public int length{get;set;}

		public RSAParameters parameters{ get; set;}

		public AsnUtil(){
		}
		/// <summary>
		/// Parses at once without catching, so malformed input throws from the constructor;
		/// LoadPublicKey reports the same failure as false instead.
		/// </summary>
		public AsnUtil(byte[] _der){
			this.length = _der.Length;
			this.der = _der;
			//default処理でx509 rsa publicKey読込して、パラメータを格納しておく
			this.parameters = CreateParameter(_der);
		}

		public bool LoadAsn(){
			if(this.der == null){
				return false;
			}
			return this.LoadPublicKey(this.der);
		}

		public bool LoadPublicKey(byte[] _der){
			bool ret = false;
			this.length = _der.Length;
			this.der = _der;
			// Cleared first so that a previous successful load cannot make this call return true.
			this.algorithm = null;
			try {
				this.parameters = CreateParameter(_der);
				if(this.algorithm != null){
					ret = true;
				}
			} catch (Exception e) {
				// Truncated or malformed input surfaces here, for example an EndOfStreamException
				// from ReadValue; it is logged and reported as false.
				AppServer.ErrorLog(e.Message, e.StackTrace);
				ret = false;
			}
			return ret;
		}

		/// <summary>
		/// Example for a 2048-bit key: 30 82 01 22 yields 290 content bytes. Inside, 30 0D yields
		/// the 13 bytes compared with OID_RSA. 03 82 01 0F 00 yields 270 bytes, because ReadValue
		/// drops the unused-bits 0. 30 82 01 0A yields the key body. 02 82 01 01 00 yields a
		/// 256-byte modulus and 02 03 the exponent. A mismatched OID only leaves algorithm null;
		/// parsing still continues.
		/// </summary>
		public RSAParameters CreateParameter(byte[] der){

			// algorithm OID rsaEncryption ... 6バイト幅
			byte[] OID_RSA = new byte[]{0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01, 0x05, 0x00};
			//x509データ配置
			//root-seq
			byte[] rootSeq = null;
			using (var reader = new BinaryReader(new MemoryStream(der))) {
				rootSeq = this.ReadValue(reader);
			}
			//二段目
			byte[] secondSeq = null;
			using (var reader = new BinaryReader(new MemoryStream(rootSeq))) {
				if(CompBytes(ReadValue(reader), OID_RSA)){
					this.algorithm = "RSA";
				}
				secondSeq = this.ReadValue(reader);
			}
			byte[] thirdSeq = null;
			using (var reader = new BinaryReader(new MemoryStream(secondSeq))) {
				thirdSeq = this.ReadValue(reader);
			}
			var param = new RSAParameters();
			using (var reader = new BinaryReader(new MemoryStream(thirdSeq))) {
				param.Modulus = this.ReadValue(reader);
				param.Exponent = this.ReadValue(reader);
			}
			return param;
		}


		/// <summary>
		/// Returns the content of the next element and skips its tag without checking it. In long
		/// form the low 7 bits count the length bytes, which are stored reversed so BitConverter
		/// reads them little-endian: 82 01 0F → {0x0F, 0x01, 0, 0} → 271. A leading 0x00 content
		/// byte is consumed and not counted, which strips both INTEGER sign padding and the BIT
		/// STRING unused-bits byte.
		/// </summary>
		private byte[] ReadValue(BinaryReader reader) {

			reader.ReadByte();  // ignore seq tag

			int length = 0;
			var first = reader.ReadByte();
			if ((first & 0x80) == 0x80) {
				var extent = first & 0x7F;
				var lenBuff = new byte[4];
				for (var i = extent-1; i >= 0; i--) {
					lenBuff[i] = reader.ReadByte();
				}
				length = BitConverter.ToInt32(lenBuff, 0);
			} else {
				length = first;
			}

			// Returning here keeps the padding check below from consuming the next element's tag,
			// for example after a NULL.
			if (length == 0) {
				return new byte[]{};
			}

			if (reader.ReadByte() == 0x00) {
				length--; // remove zero padding for unsigned
			} else {
				reader.BaseStream.Seek(-1, SeekOrigin.Current);
			}

			return reader.ReadBytes(length);
		}

		/// <summary>
		/// Encodes tag, DER length and val. Lengths under 128 take one short-form byte. Otherwise
		/// extent is one more than the largest i with 256^i ≤ length, so 200 gives 81 C8, and 271
		/// gives 82 01 0F through DivRem by 256 (quotient 1, remainder 15). Tags other than 2–6 and
		/// 48 produce an empty array.
		/// </summary>
		private byte[] WriteValue(byte tag, byte[] val) {

			int sourceLength = val.Length;
			byte[] encodeLength;
			int extent = 0;
			byte padbit = 0x80;
			double baseVal = Math.Pow(2, 8) - 1;
			if (sourceLength >= padbit) {
				for(var i = 1; Math.Pow(baseVal + 1, i) <= sourceLength ; i++){
					extent = i;
				}
				extent++;
			}

			using (var stream = new MemoryStream()) {
				var writer = new BinaryWriter(stream);
				if(extent > 0){
					byte ex = (byte)(Convert.ToByte(extent) | padbit);
					writer.Write(ex);
					int lengthVal = sourceLength;
					for(int i = extent - 1; i >= 0; i--){
						if(lengthVal <= baseVal){
							writer.Write(Convert.ToByte(lengthVal));
							continue;
						}
						double placeValue = Math.Pow(baseVal + 1, i);
						int remainder = 0;
						byte lengthByte = Convert.ToByte(Math.DivRem(lengthVal, (int)placeValue, out remainder));
						writer.Write(lengthByte);
						lengthVal = remainder;
					}
				}else{
					writer.Write(Convert.ToByte(sourceLength));
				}
				encodeLength = stream.ToArray();
			}
			byte[] retVal;
			// sequence identifier (30 = sequence , 82 = binary with length)
			if(tag != TAG_NONE && ((tag >= TAG_INTEGER && tag <= TAG_OID) || tag == TAG_SEQUENCE)) {
				using (var stream = new MemoryStream()) {
					var writer = new BinaryWriter(stream);
					writer.Write(tag);
					writer.Write(encodeLength);
					writer.Write(val);
					retVal = stream.ToArray();
					Console.WriteLine("Value(" + retVal.Length + "):{" + bytesToString(retVal) + "}");
				}
			}else{
				retVal = new byte[]{};
			}
			return retVal;
		}

		/// <summary>
		/// Equal only when the lengths match and every position matches; a null argument throws
		/// instead of returning false.
		/// </summary>
		public static bool CompBytes(byte[] a, byte[] b){
			if(a.Length != b.Length){
				return false;
			}
			int cnt = 0;
			foreach (var val in a ) {
				if(val != b[cnt]){
					return false;
				}
				cnt++;
			}
			return true;
		}

		/// <summary>
		/// Builds the form that CreateParameter reads: the fixed AlgorithmIdentifier, here
		/// including its 30 0D header, then a BIT STRING holding the key's DER RSAPublicKey from
		/// EncodedKeyValue. Both are wrapped in an outer SEQUENCE.
		/// </summary>
		public byte[] CreateASN1PublicKeyInfo(PublicKey pkey) {
			byte[] OID_RSA = new byte[]{0x30, 0x0D, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01, 0x05, 0x00};
			byte[] pubkey = pkey.EncodedKeyValue.RawData;
			// BIT STRINGの先頭は未使用ビット数(0)
			byte[] bitStr = new byte[pubkey.Length + 1];
			pubkey.CopyTo(bitStr, 1);
			byte[] bitStrBytes = WriteValue(TAG_BITSTRING, bitStr);
			byte[] result = new byte[OID_RSA.Length + bitStrBytes.Length];
			OID_RSA.CopyTo(result, 0);
			bitStrBytes.CopyTo(result, OID_RSA.Length);
			return WriteValue(TAG_SEQUENCE, result);
		}

		/// <summary>
		/// テスト用データ出力。
		/// </summary>
		/// <param name="byteArr">Byte arr.</param>
		public static string bytesToString(byte[] byteArr) {
			// Produces "0x" followed by two lowercase hex digits and a space for each byte, e.g.
			// {0x0A, 0xFF} → "0x0a ff "; an empty array gives "0x".
			StringBuilder sb = new StringBuilder("0x");
			foreach (byte bt in byteArr) {
				string hexStr = string.Format("{0:x2}", bt);
				sb.Append(hexStr + " ");
			}
			return sb.ToString();
		}
	}
}
