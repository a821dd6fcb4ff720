/*
 * Creates and restores password-encrypted backups of the main SQLite database, plus the hands
 * database when it exists. Backup copies each database into a temporary folder with SQLite's
 * online backup, zips that folder in memory, and encrypts the archive with AES-256-GCM. The key
 * comes from PBKDF2-SHA256 with a random salt. Restore reads the same header, decrypts with the
 * magic as associated data and extracts to ".restauration" files. It checks each file's integrity
 * before replacing the live files, then calls db.Migrate.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace MelnoVel.Core.Data;

/// <summary>
/// Sauvegarde / restauration chiffrées. V2 = format actuel : base principale
/// + base des mains héros, dans une archive, chiffrées AES-256-GCM. V1 (base
/// seule) reste restaurable.
/// </summary>
public sealed class BackupService(MelnoVelDatabase db, string? handsPath = null)
{
    private static readonly byte[] MagicV1 = "PVBK1"u8.ToArray();   // base unique
    private static readonly byte[] MagicV2 = "PVBK2"u8.ToArray();   // archive de 2 bases
    private const int Iterations = 200_000;
    private const string MainEntry = "melnovel.db";
    private const string HandsEntry = "hands.db";

    /// <summary>
    /// Unless given, the hands database is "hands.db" in the main database's folder.
    /// </summary>
    public string HandsPath { get; } = handsPath
        ?? Path.Combine(Path.GetDirectoryName(db.FilePath)!, HandsEntry);

    public string CreateEncryptedBackup(string destinationPath, string password)
    {
        // Passwords that are null, empty or shorter than 8 characters are rejected before any file
        // is touched.
        if (string.IsNullOrEmpty(password) || password.Length < 8)
            throw new ArgumentException("Le mot de passe de sauvegarde doit contenir au moins 8 caractères.");

        // Each call gets its own GUID-named folder, so concurrent backups never share files, and
        // the finally block deletes it.
        var stage = Path.Combine(Path.GetTempPath(), "pv_backup_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try
        {
            using (var main = db.Open())
                Copy(main, Path.Combine(stage, MainEntry));
            // The hands database is optional, so the archive may hold only the main entry, which
            // Restore accepts.
            if (File.Exists(HandsPath))
                using (var raw = new SqliteConnection($"Data Source={HandsPath};Pooling=False"))
                { raw.Open(); Copy(raw, Path.Combine(stage, HandsEntry)); }

            byte[] archive;
            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps the MemoryStream usable after the ZipArchive is disposed, and
                // that disposal must happen before ToArray or the archive is incomplete.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    foreach (var f in Directory.GetFiles(stage))
                        zip.CreateEntryFromFile(f, Path.GetFileName(f), CompressionLevel.Optimal);
                archive = ms.ToArray();
            }

            var salt = RandomNumberGenerator.GetBytes(16);
            var nonce = RandomNumberGenerator.GetBytes(12);
            var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
            var cipher = new byte[archive.Length];
            var tag = new byte[16];
            // The magic is passed as associated data, so a header edited from PVBK2 to PVBK1 fails
            // authentication on restore.
            using (var gcm = new AesGcm(key, 16))
                gcm.Encrypt(nonce, archive, cipher, tag, MagicV2);

            // The plaintext archive and the key are zeroed once the ciphertext exists.
            CryptographicOperations.ZeroMemory(archive);
            CryptographicOperations.ZeroMemory(key);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationPath))!);
            using var stream = File.Create(destinationPath);
            // The header is 5 + 16 + 12 + 16 = 49 bytes, followed by ciphertext as long as the
            // archive.
            stream.Write(MagicV2); stream.Write(salt); stream.Write(nonce); stream.Write(tag); stream.Write(cipher);
            return destinationPath;
        }
        finally
        {
            // Pools are cleared so SQLite handles release the staged files; a leftover lock only
            // leaves the folder behind.
            SqliteConnection.ClearAllPools();
            try { Directory.Delete(stage, recursive: true); } catch (IOException) { /* verrou fantôme */ }
        }
    }

    /// <summary>
    /// Pooling=False makes disposing dest close the file, so the staging folder can be deleted.
    /// </summary>
    private static void Copy(SqliteConnection source, string file)
    {
        using var dest = new SqliteConnection($"Data Source={file};Pooling=False");
        dest.Open();
        source.BackupDatabase(dest);
    }

    public void Restore(string backupPath, string password)
    {
        byte[] blob = File.ReadAllBytes(backupPath);
        // Both magics are 5 bytes, so the header is 49 bytes for either format and the offsets
        // below match.
        int headerSize = MagicV1.Length + 16 + 12 + 16;
        bool v2 = blob.Length >= headerSize && blob.AsSpan(0, MagicV2.Length).SequenceEqual(MagicV2);
        bool v1 = blob.Length >= headerSize && blob.AsSpan(0, MagicV1.Length).SequenceEqual(MagicV1);
        if (!v1 && !v2) throw new InvalidDataException("Fichier de sauvegarde MelnoVel invalide.");
        byte[] magic = v2 ? MagicV2 : MagicV1;

        var salt = blob.AsSpan(magic.Length, 16).ToArray();
        var nonce = blob.AsSpan(magic.Length + 16, 12).ToArray();
        var tag = blob.AsSpan(magic.Length + 28, 16).ToArray();
        var cipher = blob.AsSpan(headerSize).ToArray();
        var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
        var plain = new byte[cipher.Length];
        try
        {
            using var gcm = new AesGcm(key, 16);
            // A wrong password or any changed byte makes Decrypt throw, which becomes
            // UnauthorizedAccessException.
            gcm.Decrypt(nonce, cipher, tag, plain, magic);
        }
        catch (CryptographicException)
        {
            throw new UnauthorizedAccessException("Mot de passe incorrect ou sauvegarde altérée.");
        }
        finally { CryptographicOperations.ZeroMemory(key); }

        // Décompresse les bases dans les fichiers .restauration (V2) ou brut (V1).
        string tempMain = db.FilePath + ".restauration";
        // tempHands stays null for V1 or an archive without a hands entry, and then the live hands
        // file is left as it is.
        string? tempHands = null;
        if (v1)
        {
            File.WriteAllBytes(tempMain, plain);
        }
        else
        {
            using var zip = new ZipArchive(new MemoryStream(plain), ZipArchiveMode.Read);
            (zip.GetEntry(MainEntry) ?? throw new InvalidDataException("Sauvegarde incomplète."))
                .ExtractToFile(tempMain, overwrite: true);
            if (zip.GetEntry(HandsEntry) is { } h)
                h.ExtractToFile(tempHands = HandsPath + ".restauration", overwrite: true);
        }
        CryptographicOperations.ZeroMemory(plain);
        // OfType drops the null path, so only the files actually extracted are checked.
        foreach (var f in new[] { tempMain, tempHands }.OfType<string>())
        {
            using var check = new SqliteConnection($"Data Source={f};Pooling=False");
            check.Open();
            // Anything other than "ok" aborts the restore before any live file is changed.
            var integrity = Db.Scalar(check, "PRAGMA integrity_check")?.ToString();
            if (integrity != "ok")
                throw new InvalidDataException("Sauvegarde corrompue : " + integrity);
        }

        // Remplace les fichiers actuels.
        using (var live = db.Open())
            Db.Execute(live, "PRAGMA wal_checkpoint(TRUNCATE)");
        // After the checkpoint empties the WAL into the main file, clearing the pools closes
        // cached handles so the file can be overwritten.
        SqliteConnection.ClearAllPools();
        Replace(db.FilePath, tempMain);
        if (tempHands is not null) Replace(HandsPath, tempHands);
        db.Migrate();
    }

    private static void Replace(string target, string restored)
    {
        // Old -wal and -shm files are deleted so SQLite cannot replay the previous database's
        // journal onto the restored file.
        foreach (var sfx in new[] { "-wal", "-shm" })
            if (File.Exists(target + sfx)) File.Delete(target + sfx);
        // The current file is kept as ".avant-restauration" before the move overwrites it.
        if (File.Exists(target)) File.Copy(target, target + ".avant-restauration", true);
        File.Move(restored, target, true);
    }
}
