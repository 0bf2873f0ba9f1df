using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using Resources;

namespace Integrity;

// Integrity gate (module initializer). Runs once, before any user code in the
// assembly. It hashes this process image in 128 KiB blocks and verifies the
// ECDSA signature stored in the last 64 bytes of the file against that hash.
static internal class IntegrityVerifier {
    private const int SignatureLength = 64;
    private const int BlockSize = 131072;

    [ModuleInitializer]
    internal static void VerifyExecutable() {
        // FAIL CLOSED. Any IO/crypto exception or a mismatch shows a message and exits.
        try {
            using var fs = File.OpenRead(Environment.ProcessPath!);
            // Everything before the trailing signature is hashed.
            long data = fs.Length - SignatureLength;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[BlockSize];
            while (data > 0) {
                // Math.Min bounds count by the 128 KiB buffer, so the int cast holds even for
                // files over 2 GiB.
                int count = (int)Math.Min(data, buffer.Length);
                fs.ReadExactly(buffer, 0, count);
                hash.AppendData(buffer, 0, count);
                data -= count;
            }
            var signature = new byte[SignatureLength];
            // The loop leaves the stream at the first signature byte. A file under 64 bytes skips
            // the loop and throws here, reaching the failure message.
            fs.ReadExactly(signature, 0, SignatureLength);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(StringTable.CachedString41()), out _);
            // VerifyHash reads the signature as fixed-width r||s, not DER.
            if (ecdsa.VerifyHash(hash.GetHashAndReset(), signature)) {
                return;
            }
        } catch (Exception) {
        }
        MessageBox.Show(StringTable.CachedString42(), StringTable.CachedString43());
        Environment.Exit(0x0D);
    }
}
