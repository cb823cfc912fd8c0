/*
 * Measures AES-256-CBC throughput on one random 1 MB buffer and prints the results in MB/s. Each
 * test runs 50 untimed warm-up calls and then 1000 timed calls. It times four AesCBC256 entry
 * points: one-shot and stream encrypt and decrypt. It then times several .NET AES providers, first
 * building a fresh provider per call and then reusing one. It ends by decrypting the one-shot
 * ciphertext and checking it byte for byte against the original plaintext.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace Selrinor
{
    internal static class AesBench
    {
        public static void Run()
        {
            // The 32-byte key fits AES-256, and the 16-byte IV is one AES block; both are new
            // random values on every run.
            byte[] key = new byte[32];
            byte[] iv = new byte[16];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(key);
                rng.GetBytes(iv);
            }

            const int bufSize = 1024 * 1024;
            byte[] plaintext = new byte[bufSize];
            // The fixed seed 42 gives the same plaintext bytes on every run, so throughput figures
            // compare like for like.
            new Random(42).NextBytes(plaintext);
            FError err = null;

            Console.WriteLine($"buffer = 1 MB, iterations = {1000}");
            Console.WriteLine();

            byte[] ciphertext;
            const int warmup = 50;
            const int bigIters = 1000;

            // Warm-up calls run outside the stopwatch, so JIT compilation and first-call setup do
            // not count in the timing.
            for (int i = 0; i < warmup; i++)
                AesCBC256.Encrypt(key, iv, plaintext, 0, plaintext.Length, out ciphertext, "bench", ref err);
            Stopwatch sw = Stopwatch.StartNew();
            for (int i = 0; i < bigIters; i++)
                AesCBC256.Encrypt(key, iv, plaintext, 0, plaintext.Length, out ciphertext, "bench", ref err);
            sw.Stop();
            // Throughput is decimal megabytes per second. For example, 1000 iterations of
            // 1,048,576 bytes is about 1048.6 MB, and 2.0 s elapsed gives about 524 MB/s.
            double encMbps = ((double)bigIters) * plaintext.Length / 1000000.0 / sw.Elapsed.TotalSeconds;
            Console.WriteLine($"  AesCBC256.Encrypt        : {encMbps,8:F0} MB/s   ({sw.Elapsed.TotalSeconds:F2}s)");

            // One ciphertext is made here and kept as ct; it is the input for all the decrypt
            // tests and for the final roundtrip check.
            AesCBC256.Encrypt(key, iv, plaintext, 0, plaintext.Length, out byte[] ct, "bench", ref err);

            for (int i = 0; i < warmup; i++)
                AesCBC256.Decrypt(key, iv, ct, 0, ct.Length, out byte[] _, "bench", ref err);
            sw.Restart();
            for (int i = 0; i < bigIters; i++)
                AesCBC256.Decrypt(key, iv, ct, 0, ct.Length, out byte[] _, "bench", ref err);
            sw.Stop();
            // Decrypt throughput is counted in ciphertext bytes (ct.Length), not plaintext bytes.
            double decMbps = ((double)bigIters) * ct.Length / 1000000.0 / sw.Elapsed.TotalSeconds;
            Console.WriteLine($"  AesCBC256.Decrypt        : {decMbps,8:F0} MB/s   ({sw.Elapsed.TotalSeconds:F2}s)");

            using (MemoryStream srcMs = new MemoryStream(plaintext))
            using (MemoryStream dstMs = new MemoryStream())
            {
                for (int i = 0; i < warmup; i++)
                {
                    // Truncating the destination before each call means every pass writes into an
                    // empty stream, so the buffer does not keep growing across the 1050 calls.
                    dstMs.SetLength(0);
                    AesCBC256.EncryptStream(key, iv, srcMs, "bench", 0, plaintext.Length, dstMs, "bench", "bench", ref err);
                }
                sw.Restart();
                for (int i = 0; i < bigIters; i++)
                {
                    dstMs.SetLength(0);
                    AesCBC256.EncryptStream(key, iv, srcMs, "bench", 0, plaintext.Length, dstMs, "bench", "bench", ref err);
                }
                sw.Stop();
                double encStreamMbps = ((double)bigIters) * plaintext.Length / 1000000.0 / sw.Elapsed.TotalSeconds;
                Console.WriteLine($"  AesCBC256.EncryptStream  : {encStreamMbps,8:F0} MB/s   ({sw.Elapsed.TotalSeconds:F2}s)");
            }

            using (MemoryStream srcMs = new MemoryStream(ct))
            using (MemoryStream dstMs = new MemoryStream())
            {
                for (int i = 0; i < warmup; i++)
                {
                    dstMs.SetLength(0);
                    AesCBC256.DecryptStream(key, iv, srcMs, "bench", 0, ct.Length, dstMs, "bench", "bench", ref err);
                }
                sw.Restart();
                for (int i = 0; i < bigIters; i++)
                {
                    dstMs.SetLength(0);
                    AesCBC256.DecryptStream(key, iv, srcMs, "bench", 0, ct.Length, dstMs, "bench", "bench", ref err);
                }
                sw.Stop();
                double decStreamMbps = ((double)bigIters) * ct.Length / 1000000.0 / sw.Elapsed.TotalSeconds;
                Console.WriteLine($"  AesCBC256.DecryptStream  : {decStreamMbps,8:F0} MB/s   ({sw.Elapsed.TotalSeconds:F2}s)");
            }

            Console.WriteLine();
            Console.WriteLine("Provider comparison (one-shot encrypt, fresh provider each call):");
            double mgdMbps = BenchProvider("AesManaged              ", delegate { return new AesManaged(); },
                                            key, iv, plaintext, warmup, bigIters);
            // This line prints no new measurement: it labels the AesCBC256.Encrypt figure from
            // above as the AesCryptoServiceProvider result.
            Console.WriteLine($"  AesCryptoServiceProvider : {encMbps,8:F0} MB/s   [current — measured above]");
            // AesCng is Windows CNG: under Mono its constructor throws, so it is skipped there.
            bool haveAesCng = true;
            // The probe runs once, and its result decides whether AesCng is tested in both
            // comparison sections.
            try { new AesCng().Dispose(); } catch (NotImplementedException) { haveAesCng = false; } catch (PlatformNotSupportedException) { haveAesCng = false; }
            if (haveAesCng)
                BenchProvider("AesCng                  ", delegate { return new AesCng(); },
                              key, iv, plaintext, warmup, bigIters);
            else
                Console.WriteLine("  AesCng                   : not available on this platform");
            BenchProvider("Aes.Create()            ", delegate { return Aes.Create(); },
                          key, iv, plaintext, warmup, bigIters);

            Console.WriteLine();
            Console.WriteLine("Provider comparison (REUSED provider; transform still per-call):");
            BenchReusedProvider("AesCryptoServiceProvider ", new AesCryptoServiceProvider(),
                                key, iv, plaintext, warmup, bigIters);
            if (haveAesCng)
                BenchReusedProvider("AesCng                   ", new AesCng(),
                                    key, iv, plaintext, warmup, bigIters);
            else
                Console.WriteLine("  AesCng                    : not available on this platform");

            Console.WriteLine();
            // The ratio divides the AesCBC256.Encrypt rate by the AesManaged rate that
            // BenchProvider returned. For example, 1000 MB/s against 200 MB/s prints 5.0x.
            Console.WriteLine($"  Speedup (CryptoServiceProvider Encrypt vs AesManaged): {encMbps / mgdMbps:F1}x");

            AesCBC256.Decrypt(key, iv, ct, 0, ct.Length, out byte[] decryptedFull, "bench", ref err);
            // Lengths are compared first, and the byte loop stops at the first difference, so the
            // result is OK only for an exact match.
            bool ok = decryptedFull.Length == plaintext.Length;
            if (ok) for (int i = 0; i < plaintext.Length; i++) if (decryptedFull[i] != plaintext[i]) { ok = false; break; }
            Console.WriteLine();
            Console.WriteLine("  Roundtrip plaintext check: " + (ok ? "OK" : "MISMATCH"));
        }

        /// <summary>
        /// Builds a new algorithm through the factory on every iteration, so the timing includes
        /// construction, configuration, encryptor creation and disposal. It returns the measured
        /// rate, and only the AesManaged call uses that value.
        /// </summary>
        private static double BenchProvider(string label, System.Func<SymmetricAlgorithm> factory,
                                            byte[] key, byte[] iv, byte[] data, int warmup, int iters)
        {
            for (int i = 0; i < warmup; i++)
            {
                using (SymmetricAlgorithm aes = factory.Invoke())
                {
                    // KeySize 256 matches the 32-byte key, and 128 bits is the only block size AES
                    // defines.
                    aes.KeySize = 256; aes.BlockSize = 128;
                    aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                    using (ICryptoTransform e = aes.CreateEncryptor(key, iv))
                        e.TransformFinalBlock(data, 0, data.Length);
                }
            }
            Stopwatch sw = Stopwatch.StartNew();
            for (int i = 0; i < iters; i++)
            {
                using (SymmetricAlgorithm aes = factory.Invoke())
                {
                    aes.KeySize = 256; aes.BlockSize = 128;
                    aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                    using (ICryptoTransform e = aes.CreateEncryptor(key, iv))
                        e.TransformFinalBlock(data, 0, data.Length);
                }
            }
            sw.Stop();
            double mbps = ((double)iters) * data.Length / 1000000.0 / sw.Elapsed.TotalSeconds;
            Console.WriteLine($"  {label} : {mbps,8:F0} MB/s   ({sw.Elapsed.TotalSeconds:F2}s)");
            return mbps;
        }

        /// <summary>
        /// Takes ownership of the algorithm passed in and disposes it when done, so the caller must
        /// not use that object again. It configures the algorithm once, which leaves only encryptor
        /// creation and the transform inside the timed loop.
        /// </summary>
        private static void BenchReusedProvider(string label, SymmetricAlgorithm aes,
                                                byte[] key, byte[] iv, byte[] data,
                                                int warmup, int iters)
        {
            using (aes)
            {
                aes.KeySize = 256; aes.BlockSize = 128;
                aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                for (int i = 0; i < warmup; i++)
                    using (ICryptoTransform e = aes.CreateEncryptor(key, iv))
                        e.TransformFinalBlock(data, 0, data.Length);
                Stopwatch sw = Stopwatch.StartNew();
                for (int i = 0; i < iters; i++)
                    using (ICryptoTransform e = aes.CreateEncryptor(key, iv))
                        e.TransformFinalBlock(data, 0, data.Length);
                sw.Stop();
                double mbps = ((double)iters) * data.Length / 1000000.0 / sw.Elapsed.TotalSeconds;
                Console.WriteLine($"  {label} : {mbps,8:F0} MB/s   ({sw.Elapsed.TotalSeconds:F2}s)");
            }
        }
    }
}
