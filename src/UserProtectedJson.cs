/*
 * Stores JSON-serialized objects encrypted with Windows DPAPI for the current user. Load reads the
 * whole file, decrypts it and deserializes it; Save serializes, encrypts and swaps in the file
 * through a temporary copy.
 */
namespace bianokxnew;

/// <summary>把数据以当前 Windows 用户身份保护后再落盘，避免明文散落。</summary>
internal static class UserProtectedJson
{
    /// <summary>读取并解开敏感 JSON；解密后的明文缓冲用完即清零，文件或目录不存在时返回空。</summary>
    internal static T? Load<T>(string path) where T : class
    {
        byte[] encrypted;
        try
        {
            // The share modes let other handles read, delete or replace the file while this handle
            // has it open.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            // checked throws OverflowException for a file larger than int.MaxValue bytes instead
            // of sizing the buffer wrongly.
            encrypted = new byte[checked((int)stream.Length)];
            stream.ReadExactly(encrypted);
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }

        // Only a missing file or directory gives null; data that cannot be decrypted, such as a
        // file protected by another user, throws here.
        var plain = System.Security.Cryptography.ProtectedData.Unprotect(encrypted, null,
            System.Security.Cryptography.DataProtectionScope.CurrentUser);
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<T>(plain);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>序列化、加密后写入同目录临时文件并替换原文件；明文缓冲永远清零。</summary>
    internal static void Save<T>(string path, T data) where T : class
    {
        var plain = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(data);
        byte[] encrypted;
        try
        {
            encrypted = System.Security.Cryptography.ProtectedData.Protect(plain, null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A unique name next to the target keeps concurrent saves apart and keeps the move on the
        // same volume.
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(encrypted);
                // Flush(true) pushes the bytes to disk before the rename, so the target is not
                // replaced by an unwritten file.
                stream.Flush(true);
            }

            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // Deleting a missing file does nothing, so after a successful move this only removes a
            // temporary file left by a failure.
            File.Delete(temporaryPath);
        }
    }
}
