using System;

namespace SOLNOTEC.Support {
    public static partial class SOLNOTECPem {
        /// <summary>
        /// DER reader over data, reading on from position. Wrong tags and truncated data throw
        /// FormatException.
        /// </summary>
        private sealed partial class DerReader {
            /// <summary>
            /// Enters a constructed element: positions at its content.
            /// </summary>
            public void enter(int tag) {
                expect(tag);
                length();
            }

            /// <summary>
            /// Reads an INTEGER without its leading sign byte.
            /// </summary>
            public byte[] readInteger() {
                byte[] value = read(2);
                if (value.Length > 1 && value[0] == 0) {
                    byte[] trimmed = new byte[value.Length - 1];
                    Buffer.BlockCopy(value, 1, trimmed, 0, trimmed.Length);
                    return trimmed;
                }

                return value;
            }

            /// <summary>
            /// Skips one element of any tag.
            /// </summary>
            public void skip() {
                next();
                int count = length();
                position += count;
            }

            /// <summary>
            /// Returns the content of one element of the given tag.
            /// </summary>
            public byte[] read(int tag) {
                expect(tag);
                int count = length();
                byte[] value = new byte[count];
                Buffer.BlockCopy(data, position, value, 0, count);
                position += count;
                return value;
            }

            private void expect(int tag) {
                int found = next();
                if (found != tag) {
                    throw new FormatException(string.Format("DER tag {0} expected, {1} found", tag, found));
                }
            }

            /// <summary>
            /// Reads a short or long form length and checks that the content is all there.
            /// </summary>
            private int length() {
                int value = next();
                if (value >= 0x80) {
                    int bytes = value & 0x7f;
                    if (bytes == 0 || bytes > 3) {
                        throw new FormatException("DER length not supported");
                    }

                    value = 0;
                    for (int i = 0; i < bytes; i++) {
                        value = (value << 8) | next();
                    }
                }

                if (value > data.Length - position) {
                    throw new FormatException("DER data truncated");
                }

                return value;
            }

            private int next() {
                if (position >= data.Length) {
                    throw new FormatException("DER data truncated");
                }

                return data[position++];
            }
        }
    }
}
