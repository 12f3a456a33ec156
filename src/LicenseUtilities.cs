using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace CrawlerLib.Engine
{
	internal class LicenseUtilities
	{
		// Size of the blob header field preceding the magic number.
		private const int HeaderSize = 4;

		private const int PrivateKeyHeaderIndex = 8; // blob contains RSA2 magic mask
		private const int PublicKeyHeaderIndex = 20; // blob contains RSA1 magic mask

		private const int PublicKeySize = 160; // size of a public key blob in bytes

		/// <summary>
		/// Retrieves the Linker Timestamp.
		/// </summary>
		/// <param name="assembly">The assembly representing the file containing the Linker information.</param>
		/// <returns>The linker timestamp.</returns>
		/// <remarks> Unmanaged file format specifications can be found at MSDN: http://msdn.microsoft.com/en-us/library/ms809762.aspx </remarks>
		public static DateTime GetLinkerTimestamp(Assembly assembly)
		{
			// The offset of the PE header is stored at 0x3C (60).
			string filePath = (assembly ?? System.Reflection.Assembly.GetCallingAssembly()).Location;

			// Only the first 2048 bytes are read; the PE header offset at 60 plus 8 must fall
			// inside them or ToInt32 throws.
			byte[] bytes = new byte[2048];
			Stream fileStream = null;
			try
			{
				fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
				// Read may return fewer bytes than asked; any unread tail stays zero.
				fileStream.Read(bytes, 0, 2048);
			}
			finally
			{
				// Ensure that we close our file stream so we and other applications can use the file again.
				if (fileStream != null)
				{
					fileStream.Close();
				}
			}

			// Bytes 60..63 hold the offset of the PE signature; the timestamp sits 8 bytes past
			// it, after the 4-byte signature, the machine and the section count.
			int offset = BitConverter.ToInt32(bytes, 60);
			int secondseSince1970 = BitConverter.ToInt32(bytes, offset + 8);
			DateTime tmp = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			// The field counts seconds since the Unix epoch in UTC; for example 0x50000000 seconds
			// lands in 2012.
			tmp = tmp.AddSeconds(secondseSince1970);
			// The result is converted to the machine's local time zone, so the same file reports
			// different values on differently configured machines.
			tmp = tmp.ToLocalTime();
			return tmp;
		}


		public static RSACryptoServiceProvider GetCryptoProviderForAssembly(Assembly assembly)
		{
			if (assembly == null)
			{
				throw new ArgumentNullException("assembly", "Assembly may not be null");
			}

			// An assembly only carries a public key blob, so this path yields a provider that can
			// verify but not sign.
			byte[] privateKey = assembly.GetName().GetPublicKey();
			if (privateKey.Length == 0)
			{
				throw new ArgumentException("No public key in assembly."); // do we have a public key?
			}
			RSAParameters keyParams = GetRSAParametersFromKey(privateKey);

			RSACryptoServiceProvider RSAalg = new RSACryptoServiceProvider();
			// If the magic number check failed, keyParams is empty and the import throws here.
			RSAalg.ImportParameters(keyParams); // if the key is invalid this  will throw a CryptographicException
			return RSAalg;
		}

		public static RSACryptoServiceProvider GetCryptoProviderForKey(byte[] snkBytes)
		{
			if (snkBytes == null)
			{
				throw new ArgumentNullException("snkBytes");
			}

			RSAParameters keyParams = GetRSAParametersFromKey(snkBytes);
			RSACryptoServiceProvider RSAalg = new RSACryptoServiceProvider();
			RSAalg.ImportParameters(keyParams);
			return RSAalg;
		}


		/// <summary>
		/// Reads a strong name key blob as an RSAParameters structure.
		/// </summary>
		/// <param name="keyBytes">An array of bytes with the key information</param>
		/// <returns>
		/// The RSA parameters read from the blob, or empty parameters if the blob's magic number does not match.
		/// </returns>
		public static RSAParameters GetRSAParametersFromKey(byte[] keyBytes)
		{
			RSAParameters keyParams = new RSAParameters();
			// Empty input is reported as a null argument, same as a null array.
			if ((keyBytes == null) || (keyBytes.Length < 1))
			{
				throw new ArgumentNullException("keyBytes");
			}
			// Length alone picks the layout: exactly 160 bytes is read as a public blob, anything
			// else as a private key pair.
			bool isPublic = SnkBufIsPubLength(keyBytes);


			// A mismatched magic number returns empty parameters instead of throwing; callers find
			// out only when importing.
			if ((isPublic && !CheckRSA1(keyBytes)) || (!isPublic && !CheckRSA2(keyBytes)))
			{
				return keyParams;
			}

			// A public blob carries a 12-byte signing header plus an 8-byte public key header
			// before the magic number, so its fields start 12 bytes later than in a private blob.
			int offset = isPublic ? PublicKeyHeaderIndex : PrivateKeyHeaderIndex;

			// the bit length field follows the magic number
			int bitLengthOffset = offset + HeaderSize;
			const int bitLengthSize = 4;

			// the exponent follows the bit length
			int exponentOffset = bitLengthOffset + bitLengthSize;

			// our keys always use 4 bytes for exponent
			const int exponentSize = 4;
			int modulusOffset = exponentOffset + exponentSize;

			// The layout assumes a 1024-bit key; other bit lengths are read at the wrong offsets.
			const int modulusSize = 128; // 1024 / 8

			// The private fields follow the modulus in fixed half-modulus and full-modulus sizes:
			// for a private blob P starts at 8+4+4+4+128 = 148 and D ends at 148+5*64+128 = 596.
			int pOffset = modulusOffset + modulusSize;
			const int pSize = 64;
			int qOffset = pOffset + pSize;
			const int qSize = 64;
			int dpOffset = qOffset + qSize;
			const int dpSize = 64;
			int dqOffset = dpOffset + dpSize;
			const int dqSize = 64;
			int inverseQOffset = dqOffset + dqSize;
			const int inverseQSize = 64;
			int dOffset = inverseQOffset + inverseQSize;
			const int dSize = 128;

			// BlockCopy returns null for a short blob, and Array.Reverse then throws on it.
			keyParams.Exponent = BlockCopy(keyBytes, exponentOffset, exponentSize);
			// The blob stores integers little-endian while RSAParameters expects big-endian.
			Array.Reverse(keyParams.Exponent); // fix byte order
			keyParams.Modulus = BlockCopy(keyBytes, modulusOffset, modulusSize);
			Array.Reverse(keyParams.Modulus); // fix byte order

			if (isPublic)
			{
				return keyParams;
			}

			keyParams.P = BlockCopy(keyBytes, pOffset, pSize);
			Array.Reverse(keyParams.P); // fix byte order
			keyParams.Q = BlockCopy(keyBytes, qOffset, qSize);
			Array.Reverse(keyParams.Q); // fix byte order
			keyParams.DP = BlockCopy(keyBytes, dpOffset, dpSize);
			Array.Reverse(keyParams.DP); // fix byte order
			keyParams.DQ = BlockCopy(keyBytes, dqOffset, dqSize);
			Array.Reverse(keyParams.DQ); // fix byte order
			keyParams.InverseQ = BlockCopy(keyBytes, inverseQOffset, inverseQSize);
			Array.Reverse(keyParams.InverseQ); // fix byte order
			keyParams.D = BlockCopy(keyBytes, dOffset, dSize);
			Array.Reverse(keyParams.D); // fix byte order

			return keyParams;
		}


		/// <summary>
		/// Use the AsymmetricAlgorithm class that represents RSACryptoServiceProvider
		/// to append an enveloped digital signature to the XML document.
		/// </summary>
		/// <param name="document">The XmlDocument to sign</param>
		/// <param name="key">An AsymmetricAlgorithm class that represents the signing key</param>
		public static void SignXml(XmlDocument document, AsymmetricAlgorithm key)
		{
			if (document == null)
			{
				throw new ArgumentNullException("document");
			}
			if (key == null)
			{
				throw new ArgumentNullException("key");
			}
			// Create a reference to be signed.
			Reference reference = new Reference();
			// An empty Uri references the whole document, which together with the enveloped
			// transform excludes the signature element itself from the digest.
			reference.Uri = string.Empty;
			// Add an enveloped transformation to the reference.
			XmlDsigEnvelopedSignatureTransform transform = new XmlDsigEnvelopedSignatureTransform();
			reference.AddTransform(transform);
			// Create a SignedXml object.
			SignedXml signedXml = new SignedXml(document);
			signedXml.SigningKey = key;
			// Add the reference to the SignedXml object.
			signedXml.AddReference(reference);
			signedXml.ComputeSignature();
			// Append the XML signature to the document
			XmlElement xmlDigitalSignature = signedXml.GetXml();
			// The signature must be imported into the document before it can be appended; it goes
			// under the root element, so a document without one fails here.
			document.DocumentElement.AppendChild(document.ImportNode(xmlDigitalSignature, true));
		}

		/// <summary>
		/// Use the AsymmetricAlgorithm class that represents RSACryptoServiceProvider
		/// to verify a digital signature on the XML document.
		/// </summary>
		/// <param name="document">The signed XmlDocument</param>
		/// <param name="key">An AsymmetricAlgorithm class that represents the public key</param>
		/// <returns>Boolean to indicate pass or fail</returns>
		public static bool VerifyXml(XmlDocument document, AsymmetricAlgorithm key)
		{
			XmlNamespaceManager manager = new XmlNamespaceManager(new NameTable());
			manager.AddNamespace("dsig", "http://www.w3.org/2000/09/xmldsig#");
			SignedXml signedXml = new SignedXml(document);
			// Only the first Signature element anywhere in the document is checked; a document
			// without one counts as not verified.
			XmlNode serverNode = document.SelectSingleNode("//dsig:Signature", manager);
			if (serverNode == null)
			{
				return false;
			}
			signedXml.LoadXml((XmlElement)serverNode);
			// Verify the signature and return the result.
			return signedXml.CheckSignature(key);
		}

		/// <summary>
		/// A toolkit function to return some array of bytes from sourceArray
		/// as a copy.
		/// </summary>
		/// <param name="source">Source byte array</param>
		/// <param name="startAt">Position of the first byte used in source byte array</param>
		/// <param name="size">Count of copied bytes</param>
		/// <returns>destinationArray - Copy of byte array from source byte array, or null if the source is too short</returns>
		private static byte[] BlockCopy(byte[] source, int startAt, int size)
		{
			// A short source yields null instead of an exception; callers must check for it.
			if ((source == null) || ((source.Length) < startAt + size))
			{
				return null;
			}
			byte[] destination = new byte[size];
			Buffer.BlockCopy(source, startAt, destination, 0, size);
			return destination;
		}

		/// <summary>
		/// Compare the magic number of a public key blob
		/// </summary>
		/// <param name="key">Blob buffer of public key</param>
		/// <returns>True if the magic number is RSA1</returns>
		private static bool CheckRSA1(byte[] key)
		{
			// RSA1 == 0x31415352
			byte[] rsa1 = new byte[] { 82, 83, 65, 49 };
			// The bytes spell the magic number in file order, which reads as 0x31415352 when taken
			// as a little-endian integer.
			return CheckMagicBytes(key, rsa1, PublicKeyHeaderIndex);
		}

		/// <summary>
		/// Compare the magic number of a private key blob
		/// </summary>
		/// <param name="key">Blob buffer of private key</param>
		/// <returns>True if the magic number is RSA2</returns>
		private static bool CheckRSA2(byte[] key)
		{
			// RSA2 == 0x32415352
			byte[] rsa2 = new byte[] { 82, 83, 65, 50 };
			return CheckMagicBytes(key, rsa2, PrivateKeyHeaderIndex);
		}

		/// <summary>
		/// A toolkit function to compare two byte arrays
		/// </summary>
		/// <param name="buffer">Byte array with the source values</param>
		/// <param name="magicBytes">Compared byte array</param>
		/// <param name="position">Start of source segment</param>
		/// <returns>True if there are equal</returns>
		private static bool CheckMagicBytes(byte[] buffer, byte[] magicBytes, int position)
		{
			byte[] bytes = BlockCopy(buffer, position, 4);
			if (bytes == null)
			{
				return false;
			}
			for (int i = 0; i < 4; i++)
			{
				if (magicBytes[i] != bytes[i])
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// A toolkit function to find out whether the array has the length of a public key blob
		///  - 160 octets
		/// </summary>
		/// <param name="key">Byte array for analysis</param>
		/// <returns>True if the byte array length is 160 octets</returns>
		private static bool SnkBufIsPubLength(byte[] key)
		{
			if (key == null)
			{
				return false;
			}
			// Only a length of exactly 160 counts; this is what sends a blob down the public key
			// path.
			return (key.Length == PublicKeySize);
		}
	}
}
