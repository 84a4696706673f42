/*
 * Turns a PEM certificate and a PEM RSA private key into an X509Certificate2 that carries the key.
 * certificate decodes the certificate text with der and parses the key with rsaKey into
 * RSAParameters. It then attaches the key in one of two ways: through types loaded by reflection,
 * or through a persisted CryptoAPI key container. rsaKey walks the key's DER bytes with the nested
 * DerReader, and leftPad widens the parsed integers to the lengths that RSAParameters import
 * expects.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SOLNOTEC.Support {
    public static partial class SOLNOTECPem {
        /// <summary>
        /// Any failure while decoding, parsing or importing is caught and turned into a null
        /// result, so callers must check for null. The failure goes to onException with the same
        /// message text that onConsole received at the start.
        /// </summary>
        public static X509Certificate2 certificate(string certificatePem, string privateKeyPem, Action<string> onConsole = null, Action<string, Exception> onException = null) {
            if (onConsole != null) {
                onConsole(ae.lb(101850689));
            }

            try {
                byte[] certificateDer = der(certificatePem, ae.lb(101850660));
                RSAParameters rsaParameters = rsaKey(privateKeyPem);
                // When the type named here resolves, the key is combined with the certificate
                // through reflection instead of the key container path below.
                if (Type.GetType(ae.lb(101850678)) != null) {
                    return certificateWithKey(certificateDer, rsaParameters, onConsole);
                }

                X509Certificate2 certificate = new X509Certificate2(certificateDer);
                // The container name ends in the certificate thumbprint, so the same certificate
                // maps to the same container. PersistKeyInCsp keeps the imported key stored in
                // that container.
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters {
                    KeyContainerName = ae.lb(101850625) + certificate.Thumbprint
                }) {
                    PersistKeyInCsp = true
                };
                rsa.ImportParameters(rsaParameters);
                certificate.PrivateKey = rsa;
                return certificate;
            } catch (Exception ex) {
                if (onException != null) {
                    onException(ae.lb(101850689), ex);
                }

                return null;
            }
        }

        /// <summary>
        /// Builds the certificate by creating instances of two types from a loaded assembly,
        /// passing the certificate bytes and the key to methods of the first, and reading back a
        /// byte array. The value assigned to the property is also the password used to load those
        /// bytes, and Exportable lets the key be exported from the result. GetType with true throws
        /// when a type is absent, and that exception reaches the catch in certificate.
        /// </summary>
        private static X509Certificate2 certificateWithKey(byte[] certificateDer, RSAParameters parameters, Action<string> onConsole) {
            System.Reflection.Assembly assembly = System.Reflection.Assembly.Load(ae.lb(101850646));
            Type type = assembly.GetType(ae.lb(101850813), true);
            Type type2 = assembly.GetType(ae.lb(101850781), true);
            RSA rsa = RSA.Create();
            rsa.ImportParameters(parameters);
            object cryptoOid = Activator.CreateInstance(type);
            type.GetProperty(ae.lb(101954903)).SetValue(cryptoOid, ae.lb(101847414), null);
            object asn = Activator.CreateInstance(type2, new object[] { certificateDer });
            type.GetMethod(ae.lb(101847370), new Type[] { type2 }).Invoke(cryptoOid, new object[] { asn });
            type.GetMethod(ae.lb(101847383), new Type[] { typeof(AsymmetricAlgorithm) }).Invoke(cryptoOid, new object[] { rsa });
            X509Certificate2 certificate = new X509Certificate2((byte[])type.GetMethod(ae.lb(101847348), Type.EmptyTypes).Invoke(cryptoOid, null), ae.lb(101847414), X509KeyStorageFlags.Exportable);
            if (onConsole != null) {
                onConsole(string.Format(ae.lb(101847307), certificate.Subject, certificate.HasPrivateKey));
            }

            return certificate;
        }

        /// <summary>
        /// Finds the first begin marker built from label, then the first end marker at or after it,
        /// removes three strings from the text between them and base64-decodes the rest. Text
        /// outside the markers is ignored. A null pem, or a missing marker, throws a
        /// FormatException naming the label.
        /// </summary>
        public static byte[] der(string pem, string label) {
            string beginMarker = ae.lb(101847537) + label + ae.lb(101847491);
            string endMarker = ae.lb(101847511) + label + ae.lb(101847491);
            int start = (pem ?? string.Empty).IndexOf(beginMarker, StringComparison.Ordinal);
            int contentEnd = start < 0 ? -1 : pem.IndexOf(endMarker, start, StringComparison.Ordinal);
            if (start < 0 || contentEnd < 0) {
                throw new FormatException(ae.lb(101904648) + label + ae.lb(101847463));
            }

            return Convert.FromBase64String(pem.Substring(start + beginMarker.Length, contentEnd - start - beginMarker.Length).Replace(ae.lb(101846240), string.Empty).Replace(ae.lb(101903540), string.Empty).Replace(ae.lb(101943406), string.Empty));
        }

        /// <summary>
        /// Accepts two key layouts, chosen by whether pem contains a given string. In the second
        /// layout the key bytes sit inside a wrapper: the reader enters the outer element with tag
        /// 48, reads one integer, skips the next element and takes the contents of the element with
        /// tag 4. Both paths then read the RSA private key sequence in its standard field order,
        /// discarding the leading version integer.
        /// </summary>
        public static RSAParameters rsaKey(string pem) {
            byte[] bytes;
            if ((pem ?? string.Empty).Contains(ae.lb(101847438))) {
                bytes = der(pem, ae.lb(101847442));
            } else {
                DerReader reader = new DerReader(der(pem, ae.lb(101847160)));
                reader.enter(48);
                reader.readInteger();
                reader.skip();
                bytes = reader.read(4);
            }

            DerReader sequence = new DerReader(bytes);
            sequence.enter(48);
            sequence.readInteger();
            byte[] modulus = sequence.readInteger();
            byte[] exponent = sequence.readInteger();
            byte[] privateExponent = sequence.readInteger();
            byte[] p = sequence.readInteger();
            byte[] q = sequence.readInteger();
            byte[] dp = sequence.readInteger();
            byte[] dq = sequence.readInteger();
            byte[] inverseQ = sequence.readInteger();
            // RSAParameters import expects D to be as long as Modulus, and the five prime-related
            // values to be half that length. For a 256-byte modulus, half is (256 + 1) / 2 = 128,
            // so a 127-byte P gets one leading zero.
            int half = (modulus.Length + 1) / 2;
            return new RSAParameters {
                Modulus = modulus,
                Exponent = exponent,
                D = leftPad(privateExponent, modulus.Length),
                P = leftPad(p, half),
                Q = leftPad(q, half),
                DP = leftPad(dp, half),
                DQ = leftPad(dq, half),
                InverseQ = leftPad(inverseQ, half)
            };
        }

        /// <summary>
        /// Right-aligns value in a zeroed array of length bytes, which keeps its big-endian numeric
        /// value. A value already at least that long comes back as the same array and is never
        /// truncated.
        /// </summary>
        private static byte[] leftPad(byte[] value, int length) {
            if (value.Length >= length) {
                return value;
            }

            byte[] bytes = new byte[length];
            Buffer.BlockCopy(value, 0, bytes, length - value.Length, value.Length);
            return bytes;
        }

        private sealed partial class DerReader {
            private readonly byte[] data;
            private int position;
            public DerReader(byte[] data) {
                this.data = data;
            }
        }
    }
}
