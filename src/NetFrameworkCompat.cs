using System.Security.Cryptography;
using System.Text;

namespace Assist_Companion
{
    /// <summary>
    /// The newer .NET APIs that this net48 build uses and the Polyfill package does not bring.
    /// </summary>
    internal static class NetFrameworkCompat
    {
        extension(Path)
        {
            /// <summary>
            /// As .NET's own: on Unix a path from the root; on Windows a drive path with its
            /// separator ("C:\x") or a UNC or device path ("\\server\share").
            /// </summary>
            public static bool IsPathFullyQualified(string path)
            {
                if (path is null)
                {
                    throw new ArgumentNullException(nameof(path));
                }

                if (Path.DirectorySeparatorChar == '/')
                {
                    return path.StartsWith("/", StringComparison.Ordinal);
                }

                static bool IsSeparator(char value) => value is '\\' or '/';
                if (path.Length < 2)
                {
                    return false;
                }

                return IsSeparator(path[0])
                    ? IsSeparator(path[1]) || path[1] == '?'
                    : path.Length >= 3 && path[1] == ':' && IsSeparator(path[2]) && ((uint)((path[0] | 0x20) - 'a') <= 'z' - 'a');
            }
        }

        extension(string text)
        {
            public string Replace(string oldValue, string? newValue, StringComparison comparisonType)
            {
                if (string.IsNullOrEmpty(oldValue))
                {
                    throw new ArgumentException("The value to replace cannot be empty.", nameof(oldValue));
                }

                var result = new StringBuilder();
                var start = 0;
                int index;
                while ((index = text.IndexOf(oldValue, start, comparisonType)) >= 0)
                {
                    result.Append(text, start, index - start).Append(newValue);
                    start = index + oldValue.Length;
                }

                return result.Append(text, start, text.Length - start).ToString();
            }
        }

        extension(FolderBrowserDialog dialog)
        {
            /// <summary>
            /// The net48 folder dialog always shows its Description inside the dialog and has no
            /// separate title to put it in, so the setting is accepted and has nothing to change.
            /// </summary>
            public bool UseDescriptionForTitle
            {
                get => false;
                set { }
            }
        }

        extension(RSA rsa)
        {
            /// <summary>
            /// Imports an RSA public key from a PEM "PUBLIC KEY" block (a DER SubjectPublicKeyInfo).
            /// </summary>
            public void ImportFromPem(string input)
            {
                const string header = "-----BEGIN PUBLIC KEY-----";
                const string footer = "-----END PUBLIC KEY-----";
                var start = input.IndexOf(header, StringComparison.Ordinal);
                var end = input.IndexOf(footer, StringComparison.Ordinal);
                if (start < 0 || end < start)
                {
                    throw new ArgumentException("No PEM encoded public key was found.", nameof(input));
                }

                byte[] der;
                try
                {
                    der = Convert.FromBase64String(input.Substring(start + header.Length, end - start - header.Length));
                }
                catch (FormatException exception)
                {
                    throw new CryptographicException("The PEM public key is not valid Base64.", exception);
                }

                // SubjectPublicKeyInfo ::= SEQUENCE { SEQUENCE { OID rsaEncryption, NULL }, BIT STRING }
                // and the bit string holds RSAPublicKey ::= SEQUENCE { INTEGER n, INTEGER e }.
                var position = 0;
                var info = ReadDer(der, ref position, 0x30);
                var inner = 0;
                var algorithm = ReadDer(info, ref inner, 0x30);
                var algorithmPosition = 0;
                var oid = ReadDer(algorithm, ref algorithmPosition, 0x06);
                if (!oid.SequenceEqual(new byte[] { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 }))
                {
                    throw new CryptographicException("The public key is not an RSA key.");
                }

                var bits = ReadDer(info, ref inner, 0x03);
                if (bits.Length < 1 || bits[0] != 0)
                {
                    throw new CryptographicException("The public key bit string is not valid.");
                }

                var keyPosition = 1;
                var key = ReadDer(bits, ref keyPosition, 0x30);
                var keyInner = 0;
                rsa.ImportParameters(new RSAParameters
                {
                    Modulus = TrimLeadingZero(ReadDer(key, ref keyInner, 0x02)),
                    Exponent = TrimLeadingZero(ReadDer(key, ref keyInner, 0x02)),
                });
            }
        }

        /// <summary>
        /// Reads one DER element of the expected tag at position and returns its contents.
        /// </summary>
        private static byte[] ReadDer(byte[] data, ref int position, byte tag)
        {
            if (position + 2 > data.Length || data[position] != tag)
            {
                throw new CryptographicException("The public key is not valid DER.");
            }

            position++;
            int length = data[position++];
            if (length > 0x80)
            {
                var lengthBytes = length - 0x80;
                if (lengthBytes > 3 || position + lengthBytes > data.Length)
                {
                    throw new CryptographicException("The public key is not valid DER.");
                }

                length = 0;
                for (var i = 0; i < lengthBytes; i++)
                {
                    length = (length << 8) | data[position++];
                }
            }
            else if (length == 0x80)
            {
                throw new CryptographicException("The public key is not valid DER.");
            }

            if (position + length > data.Length)
            {
                throw new CryptographicException("The public key is not valid DER.");
            }

            var contents = new byte[length];
            Array.Copy(data, position, contents, 0, length);
            position += length;
            return contents;
        }

        private static byte[] TrimLeadingZero(byte[] value)
            => value.Length > 1 && value[0] == 0 ? value.Skip(1).ToArray() : value;
    }

    /// <summary>
    /// Made by the .NET 6+ Windows Forms build; net48 needs it written out.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The compiler's target for array ranges such as parts[..2].
    /// </summary>
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}
