/*
 * Members of newer .NET class libraries that the code calls and that Mono's net48 profile lacks.
 * Each hands on to the older API that does the same work.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;

namespace MmmStudio
{
    /// <summary>
    /// Sets application-wide WinForms defaults: visual styles, and GDI-based text rendering for
    /// controls that support both. SetCompatibleTextRenderingDefault only works before the first
    /// window is created, so Initialize must run before any form is built.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        internal static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }

    internal static class Compat
    {
        /// <summary>
        /// Sorts by the elements themselves with the default comparer of T, using an identity key
        /// in OrderBy.
        /// </summary>
        internal static IOrderedEnumerable<T> Order<T>(this IEnumerable<T> source) => source.OrderBy(item => item);

        /// <summary>
        /// Compares keys pairwise with the default comparer and replaces the running best only on a
        /// strictly greater key, so ties keep the earliest element. For keys 3, 5, 5 the second
        /// element is returned. Aggregate without a seed throws InvalidOperationException on an
        /// empty source.
        /// </summary>
        internal static T MaxBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> key) =>
            source.Aggregate((best, item) => Comparer<TKey>.Default.Compare(key(item), key(best)) > 0 ? item : best);

        /// <summary>
        /// Mirror of MaxBy: only a strictly smaller key replaces the running best, so the first of
        /// equal minima wins. An empty source throws.
        /// </summary>
        internal static T MinBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> key) =>
            source.Aggregate((best, item) => Comparer<TKey>.Default.Compare(key(item), key(best)) < 0 ? item : best);

        internal static async Task ReadExactlyAsync(this Stream stream, byte[] buffer, CancellationToken token)
        {
            // Keeps reading into the rest of the buffer until it is full; a 10-byte buffer may
            // fill as 4 bytes, then 6. A read of 0 means the stream ended early and raises
            // EndOfStreamException.
            for (int read = 0, count; read < buffer.Length; read += count)
                if ((count = await stream.ReadAsync(buffer, read, buffer.Length - read, token).ConfigureAwait(false)) == 0)
                    throw new EndOfStreamException();
        }

        internal static Task WriteAsync(this Stream stream, byte[] buffer, CancellationToken token) =>
            stream.WriteAsync(buffer, 0, buffer.Length, token);

        /// <summary>
        /// Hands on to the overload without a token.
        /// </summary>
        internal static Task<Stream> ReadAsStreamAsync(this HttpContent content, CancellationToken token) =>
            content.ReadAsStreamAsync();

        // Mono finds xdg-open for a shell-executed address but never starts it (its fallback
        // returns the error), so off Windows the address is handed to xdg-open itself.
        internal static System.Diagnostics.Process? Start(System.Diagnostics.ProcessStartInfo info) =>
            System.Diagnostics.Process.Start(!info.UseShellExecute || Environment.OSVersion.Platform == PlatformID.Win32NT ? info
                : new System.Diagnostics.ProcessStartInfo("xdg-open", "\"" + info.FileName + "\"") { UseShellExecute = false });

        extension(File)
        {
            // With overwrite and an existing target, File.Replace puts source in target's place
            // with no backup file. Otherwise plain File.Move runs, which throws when the target
            // already exists.
            internal static void Move(string source, string target, bool overwrite)
            {
                if (overwrite && File.Exists(target)) File.Replace(source, target, null);
                else File.Move(source, target);
            }
        }

        extension(Convert)
        {
            // BitConverter gives uppercase pairs joined by dashes, such as "0A-FF"; removing the
            // dashes leaves "0AFF".
            internal static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");
        }

        extension(SHA256)
        {
            internal static byte[] HashData(byte[] data)
            {
                // A fresh hash object per call, disposed when the method returns.
                using var hash = SHA256.Create();
                return hash.ComputeHash(data);
            }
        }

        extension(Rfc2898DeriveBytes)
        {
            internal static byte[] Pbkdf2(string password, byte[] salt, int iterations, HashAlgorithmName algorithm, int length)
            {
                // The derived key is the first `length` bytes produced with the given salt,
                // iteration count and hash algorithm.
                using var derive = new Rfc2898DeriveBytes(password, salt, iterations, algorithm);
                return derive.GetBytes(length);
            }
        }

        extension(BinaryPrimitives)
        {
            // Writes the raw IEEE bits of the double as a little-endian Int64, so target needs 8
            // bytes.
            internal static void WriteDoubleLittleEndian(Span<byte> target, double value) =>
                BinaryPrimitives.WriteInt64LittleEndian(target, BitConverter.DoubleToInt64Bits(value));

            internal static void WriteSingleLittleEndian(Span<byte> target, float value) =>
                BinaryPrimitives.WriteInt32LittleEndian(target, BitConverter.ToInt32(BitConverter.GetBytes(value), 0));
        }
    }
}

namespace System.Numerics
{
    internal static class BitOperations
    {
        internal static int PopCount(uint value)
        {
            int count = 0;
            // Each pass clears the lowest set bit, so the loop runs once per set bit: 0b1011
            // becomes 0b1010, then 0b1000, then 0, giving 3.
            for (; value != 0; value &= value - 1) count++;
            return count;
        }
    }
}

namespace System.Collections.Generic
{
    /// <summary>
    /// Treats two objects as equal only when they are the same instance, whatever Equals overrides
    /// they have.
    /// </summary>
    internal sealed class ReferenceEqualityComparer : IEqualityComparer<object?>
    {
        internal static ReferenceEqualityComparer Instance { get; } = new();
        public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);
        /// <summary>
        /// RuntimeHelpers.GetHashCode ignores GetHashCode overrides, so it agrees with the
        /// ReferenceEquals test above; null hashes to 0.
        /// </summary>
        public int GetHashCode(object? value) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(value!);
    }
}
