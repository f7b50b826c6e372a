/*
 * Orders and hashes byte arrays by content so they can serve as sorted or dictionary keys; Compare
 * and Equals share the static CompareS, and Descending only swaps its arguments.
 */
using System;
using System.Collections.Generic;

namespace Common {

    /// <summary>Provides an IComparer method for comparing and sorting byte arrays.</summary>
    [GeneratorIgnore]
    public class ByteArrayComparer : IComparer<byte[]>, IEqualityComparer<byte[]> {
        public bool Descending {get; set;}

        public ByteArrayComparer() {
            this.Descending = false;
        }
        public ByteArrayComparer(bool descending) {
            this.Descending = descending;
        }
        public int Compare(byte[] x, byte[] y) {
            return Descending ? CompareS(y, x) : CompareS(x, y);
        }

        /// <summary>Compares two byte streams in big-endian order, and returns a value that reflects their lexical relationship.</summary>
        public static int CompareS(byte[] x, byte[] y) {
            // nulls are less than zero length arrays
            if ((null == x) && (null == y)) {
                return 0;
            }
            else if (null == x) {
                return -1;
            }
            else if (null == y) {
                return 1;
            }
            else {
                int len = Math.Min(x.Length, y.Length);
                for (int i = 0; i < len; i++) {
                    // Returns the raw byte difference, from -255 to 255, at the first differing
                    // position; nulls sort before all arrays.
                    int val = x[i] - y[i];
                    if (0 != val) {
                        return val;
                    }
                }

                // On a shared prefix the shorter array is less, so [1,2] sorts before [1,2,0].
                if (x.Length < y.Length) {
                    return -1;
                }
                else if (x.Length > y.Length) {
                    return 1;
                }
                else {
                    return 0;
                }
            }
        }

        public bool Equals(byte[] x, byte[] y) {
            return (0 == Compare(x, y));
        }

        public int GetHashCode(byte[] obj) {
            return ComputeHashCode(obj);
        }

        /// <summary>
        /// Maps null to 0; the instance GetHashCode passes its argument straight to
        /// ComputeHashCode.
        /// </summary>
        public static int GetHashCodeStatic(byte[] bytes) {
            return (null == bytes) ? 0 : ByteArrayComparer.ComputeHashCode(bytes);
        }

        private static int ComputeHashCode(byte[] argument) {
            // Only the first eight bytes count, so arrays sharing them collide; for [1,2]:
            // (0^1)<<1=2, then (2^2)<<1=0.
            int result = 0;
            int length = Math.Min(8, argument.Length);
            for (int i = 0; i < length; i++) {
                result = (result ^ argument[i]) << 1;
            }
            return result;
        }
    }
}
