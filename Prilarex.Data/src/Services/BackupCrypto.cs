/*
 * Encrypts backup files to a stored P-256 public key and decrypts them with a printed recovery key
 * that unwraps the matching private key. NewKey makes the key pair and seals the private key with
 * AES-GCM under a PBKDF2 key from the recovery key. SaveAsync stores that key info in settings,
 * with a separate PBKDF2 verifier, once the owner types the key back. EncryptFileAsync writes the
 * magic, a length-prefixed JSON header that carries the key info, an ephemeral public key and a
 * nonce prefix, and then chunks sealed under an ECDH plus HKDF content key. Decryption unwraps the
 * private key from the header's own copy of the key info, checks every chunk and, for formats 2
 * and 3, decompresses under the byte count in the manifest.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Prilarex.Data.Services;

/// <summary>
/// Encryption for the backup files.
///
/// A backup is sealed to a public key kept in settings. The matching private key is stored only
/// wrapped under a <b>recovery key</b> that the owner keeps on paper, so reading a backup needs
/// that key.
/// </summary>
public static class BackupCrypto
{
    /// <summary>
    /// File extension and the two settings names under which the key info and the verifier are kept
    /// as JSON.
    /// </summary>
    public const string Extension = ".setubak";
    public const string SettingKey = "backup.key";
    public const string VerifierKey = "backup.verifier";
    /// <summary>
    /// Each count is written into the record it protects, so later changes here do not break stored
    /// values; ReadHeader accepts only counts from 100,000 to 10,000,000 from a file.
    /// </summary>
    public const int VerifierIterations = 310_000;
    private const int KekIterations = 310_000;
    /// <summary>
    /// Every encrypted file starts with these bytes; ReadHeader and IsEncryptedFile both compare
    /// against them.
    /// </summary>
    private static readonly byte[] Magic = "SETUBAK1"u8.ToArray();
    /// <summary>
    /// Plaintext chunk size of 1 MiB; decryption refuses any chunk length word above it before
    /// allocating a buffer.
    /// </summary>
    private const int ChunkSize = 1 << 20;

    /// <summary>
    /// The check value stored next to the key, from which the machine can test a typed recovery key.
    ///
    /// <para>A plain SHA-256 of the typed string can be tested offline at speed, so the value
    /// carries its own salt.</para>
    /// </summary>
    public static string Verifier(string recoveryKey, string salt, int iterations) =>
        Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(
            "prilarex-backup-verifier:" + RecoveryKey.Normalise(recoveryKey), Convert.FromBase64String(salt),
            iterations, HashAlgorithmName.SHA256, 32));

    public static async Task<BackupVerifier?> LoadVerifierAsync(PrilarexDb db)
    {
        // Returns null when no key is set or no verifier is stored; the key is loaded first so its
        // id can be compared below.
        if (await LoadAsync(db) is not { } key || await SettingsStore.GetAsync(db, VerifierKey) is not { } json) return null;
        try
        {
            // Malformed JSON is caught below, and an empty salt or value also gives null, so
            // callers only see a usable verifier or none.
            var v = JsonSerializer.Deserialize<BackupVerifier>(json, Core.Json.Options);
            // A verifier whose id does not match the key in settings is no use and is taken as
            // absent rather than as wrong.
            return v is { Salt.Length: > 0, Value.Length: > 0 } && v.KeyId == key.KeyId ? v : null;
        }
        catch (JsonException) { return null; }
    }

    public static async Task KeepVerifierAsync(PrilarexDb db, BackupKeyInfo key, string recoveryKey)
    {
        // A fresh 16-byte salt on each call means saving the same recovery key again stores a
        // different value.
        var salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        await SettingsStore.SetAsync(db, VerifierKey,
            JsonSerializer.Serialize(new BackupVerifier(key.KeyId, salt, VerifierIterations,
                Verifier(recoveryKey, salt, VerifierIterations)), Core.Json.Options));
    }

    /// <summary>Generates a key and the blob the machine keeps; <see cref="PendingRecoveryKey.RecoveryKey"/> is the key to print.</summary>
    public static PendingRecoveryKey NewKey(DateTime now)
    {
        // The recovery key exists only in the returned object until SaveAsync; the machine keeps
        // it solely as the wrapped blob and the verifier.
        var recoveryKey = RecoveryKey.Generate();
        using var priv = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

        // This salt is stored in the key info and read back by UnwrapPrivate, so the same PBKDF2
        // key can be rebuilt from the recovery key.
        var salt = RandomNumberGenerator.GetBytes(16);
        // The label is passed as AES-GCM associated data, so this blob opens only when
        // UnwrapPrivate supplies the same label.
        var wrapped = Seal(Kek(recoveryKey, salt, KekIterations), priv.ExportPkcs8PrivateKey(),
            "prilarex-backup-private"u8.ToArray());
        var pub = priv.ExportSubjectPublicKeyInfo();
        // Key id is the first 12 hex characters, that is 6 bytes, of the SHA-256 of the public
        // key; it links verifier, header and audit entries to one key.
        var id = Convert.ToHexString(SHA256.HashData(pub))[..12];
        return new PendingRecoveryKey(recoveryKey,
            new BackupKeyInfo(id, Convert.ToBase64String(pub), Convert.ToBase64String(wrapped),
                Convert.ToBase64String(salt), KekIterations, now));
    }

    /// <summary>
    /// Returns null when the setting is missing; malformed JSON is not caught here and surfaces as
    /// a JsonException.
    /// </summary>
    public static async Task<BackupKeyInfo?> LoadAsync(PrilarexDb db) =>
        await SettingsStore.GetAsync(db, SettingKey) is { } json
            ? JsonSerializer.Deserialize<BackupKeyInfo>(json, Core.Json.Options) : null;

    /// <summary>Proves the recovery key against the stored blob, without writing anything.</summary>
    public static bool Unlocks(BackupKeyInfo info, string recoveryKey)
    {
        try
        {
            // UnwrapPrivate raises PrilarexException both for a wrong key and for an unreadable
            // private key, so either gives false; the key is disposed at once.
            using var _ = UnwrapPrivate(info, recoveryKey);
            return true;
        }
        catch (PrilarexException) { return false; }
    }

    /// <summary>
    /// Uses the same normalised form as Verifier and SaveAsync, so every typed form that normalises
    /// alike derives the same 32-byte AES key.
    /// </summary>
    private static byte[] Kek(string recoveryKey, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(RecoveryKey.Normalise(recoveryKey), salt, iterations, HashAlgorithmName.SHA256, 32);

    /// <summary>
    /// Output layout is nonce (12) then ciphertext (same length as the plaintext) then tag (16); a
    /// 100-byte plaintext gives 128 bytes.
    /// </summary>
    private static byte[] Seal(byte[] key, byte[] plain, byte[] aad)
    {
        // A random 12-byte nonce per call keeps nonces distinct under one key, which AES-GCM
        // requires.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using var gcm = new AesGcm(key, 16);
        gcm.Encrypt(nonce, plain, cipher, tag, aad);
        return [.. nonce, .. cipher, .. tag];
    }

    /// <summary>Throws on a wrong key or a changed file, since both fail the same check.</summary>
    private static byte[] Open(byte[] key, byte[] sealedBytes, byte[] aad)
    {
        // Slices by the layout Seal writes: first 12 bytes, last 16 bytes, and everything between.
        var nonce = sealedBytes[..12]; var tag = sealedBytes[^16..]; var cipher = sealedBytes[12..^16];
        var plain = new byte[cipher.Length];
        using var gcm = new AesGcm(key, 16);
        // Throws CryptographicException when the tag does not match, whether from a wrong key,
        // changed bytes or different associated data.
        gcm.Decrypt(nonce, cipher, tag, plain, aad);
        return plain;
    }

    private static ECDiffieHellman UnwrapPrivate(BackupKeyInfo info, string recoveryKey)
    {
        byte[] pkcs8;
        try
        {
            // The salt and count come from the key info passed in, which for a backup is the copy
            // inside the file header, so no settings are needed to open a backup.
            pkcs8 = Open(Kek(recoveryKey, Convert.FromBase64String(info.Salt), info.Iterations),
                Convert.FromBase64String(info.WrappedPrivate), "prilarex-backup-private"u8.ToArray());
        }
        catch (CryptographicException)
        {
            // Turns the tag failure into a message for the user; a wrong key and a changed blob
            // cannot be told apart here.
            throw new PrilarexException("The recovery key is not correct for this backup. Check each group of 4 characters on the paper copy.");
        }
        // Created without a curve because the import below sets the curve from the PKCS#8 data.
        var ecdh = ECDiffieHellman.Create();
        try
        {
            ecdh.ImportPkcs8PrivateKey(pkcs8, out _);
        }
        catch (CryptographicException)
        {
            // Disposed here because the caller never receives this object on failure.
            ecdh.Dispose();
            throw new PrilarexException("This backup file is damaged. Use another copy.");
        }
        // The plain private key bytes are cleared once imported; the caller owns and must dispose
        // the returned key.
        CryptographicOperations.ZeroMemory(pkcs8);
        return ecdh;
    }

    /// <summary>The content key is derived from the ECDH secret and the ephemeral public key only.</summary>
    private static byte[] ContentKey(byte[] sharedSecret, byte[] ephemeralPublic) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, sharedSecret, 32, ephemeralPublic, "prilarex-backup-content-v1"u8.ToArray());

    public static async Task EncryptAsync(string plainFile, BackupManifest manifest, BackupKeyInfo key, string outFile,
        bool compress = true)
    {
        // Format 1 encrypts the file as it is, without compression.
        if (!compress) { await EncryptFileAsync(plainFile, 1, manifest, key, outFile); return; }
        // The compressed copy sits next to the plain file and is removed in the finally block
        // whether encryption succeeds or fails.
        var packed = plainFile + ".gz.tmp";
        try
        {
            await using (var input = File.OpenRead(plainFile))
            await using (var output = new FileStream(packed, FileMode.Create, FileAccess.Write, FileShare.None, 65_536))
            await using (var gz = new GZipStream(output, CompressionLevel.Optimal))
            {
                // The gzip stream is closed by its using block before encryption, so its trailer
                // is in the temp file when it is read.
                await input.CopyToAsync(gz);
            }
            // Format 2 marks a compressed full backup; DecryptAsync uses it to decide whether to
            // unpack.
            await EncryptFileAsync(packed, 2, manifest, key, outFile);
        }
        finally
        {
            // A delete that fails with IOException is ignored so it cannot hide the result or the
            // original exception.
            try { File.Delete(packed); }
            catch (IOException) { }
        }
    }

    public static async Task EncryptIncrementAsync(byte[] json, BackupManifest manifest, BackupKeyInfo key,
        string outFile)
    {
        // Here the temp file is placed next to the output, since the increment has no plain file
        // on disk.
        var packed = outFile + ".gz.tmp";
        try
        {
            await using (var output = new FileStream(packed, FileMode.Create, FileAccess.Write, FileShare.None, 65_536))
            await using (var gz = new GZipStream(output, CompressionLevel.Optimal))
            {
                // Format 3 holds these JSON bytes gzipped; OpenIncrementAsync checks them against
                // the manifest's SHA-256 after opening.
                await gz.WriteAsync(json.AsMemory());
            }
            await EncryptFileAsync(packed, 3, manifest, key, outFile);
        }
        finally
        {
            try { File.Delete(packed); } catch (IOException) { }
        }
    }

    /// <summary>Opens an increment and checks the decompressed JSON against the digest in its manifest.</summary>
    public static async Task<(BackupManifest Manifest, byte[] Json)> OpenIncrementAsync(string file, string recoveryKey)
    {
        await using (var f = File.OpenRead(file))
        {
            // Only format 3 files are accepted; a full backup given here is refused before any key
            // work.
            if (ReadHeader(f, out _).Format != 3)
                throw new PrilarexException("This file is not part of Melrotro's online backup. Use another copy.");
        }
        var packed = file + ".gz.tmp";
        try
        {
            var manifest = await DecryptFileAsync(file, recoveryKey, packed);
            // The manifest size must be between 2 bytes and 1,073,741,823 bytes; it bounds the
            // in-memory buffer below.
            if (manifest.Bytes is < 2 or > 1_073_741_823)
                throw new PrilarexException("This backup file is damaged. Use another copy.");
            using var json = new MemoryStream();
            await using (var gz = new GZipStream(File.OpenRead(packed), CompressionMode.Decompress))
            {
                var buf = new byte[65_536];
                int n;
                while ((n = await gz.ReadAsync(buf)) > 0)
                {
                    // Stops decompression as soon as output would pass the manifest size, so a
                    // small file that inflates hugely cannot fill memory.
                    if (json.Length + n > manifest.Bytes) throw new PrilarexException("This backup file is damaged. Use another copy.");
                    json.Write(buf, 0, n);
                }
            }
            var bytes = json.ToArray();
            // The digest is compared as hex with case ignored, so lower- and upper-case stored
            // digests both match.
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new PrilarexException("This backup file is damaged. Use another copy.");
            return (manifest, bytes);
        }
        catch (InvalidDataException) { throw new PrilarexException("This backup file is damaged. Use another copy."); }
        finally { try { File.Delete(packed); } catch (IOException) { } }
    }

    /// <remarks>Each chunk is sealed with its index and whether it is the last one, so a file that
    /// is cut short or has its chunks moved is refused.</remarks>
    private static async Task EncryptFileAsync(string plainFile, int format, BackupManifest manifest, BackupKeyInfo key, string outFile)
    {
        // A new ephemeral key per file gives each backup its own content key, even though all are
        // sealed to one recipient key.
        using var eph = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using var recipient = ECDiffieHellman.Create();
        recipient.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key.PublicKey), out _);

        var ephPub = eph.ExportSubjectPublicKeyInfo();
        // The raw shared secret is not used as a key directly; ContentKey runs it through HKDF
        // with the ephemeral public key as salt.
        var secret = eph.DeriveRawSecretAgreement(recipient.PublicKey);
        var cek = ContentKey(secret, ephPub);
        CryptographicOperations.ZeroMemory(secret);

        // Random 4-byte nonce prefix; Nonce appends the 8-byte chunk index, so nonces differ
        // across chunks of one file.
        var prefix = RandomNumberGenerator.GetBytes(4);
        var hb = JsonSerializer.SerializeToUtf8Bytes(new Header(format, key, Convert.ToBase64String(ephPub),
            Convert.ToBase64String(prefix), manifest), Core.Json.Options);
        // This hash goes into every chunk's associated data, so changing any header field, such as
        // the format or manifest, makes every chunk fail.
        var headerHash = SHA256.HashData(hb);

        // Written to a partial file first, so an existing outFile stays untouched until the whole
        // new file is written and read back.
        var tmp = outFile + ".partial";
        var written = default(byte[]);
        await using (var output = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65_536, FileOptions.WriteThrough))
        await using (var input = File.OpenRead(plainFile))
        using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        using (var gcm = new AesGcm(cek, 16))
        {
            // Writes each piece to the file and also into the running hash used by the read-back
            // check.
            void cpr(ReadOnlySpan<byte> b) { output.Write(b); hash.AppendData(b); }
            cpr(Magic);
            // Header length is a 4-byte little-endian word; ReadHeader accepts 1 to 65,536.
            var len = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(len, hb.Length);
            cpr(len); cpr(hb);

            var buf = new byte[ChunkSize];
            var next = new byte[ChunkSize];
            // Reads one chunk ahead so each chunk knows whether it is the last before it is
            // sealed.
            var n = await ReadFullAsync(input, buf);
            var index = 0L;
            while (true)
            {
                // A full chunk means more may follow, so the next is read; a short chunk is the
                // end. For 2.5 MiB: index 0 and 1 are full, index 2 holds 0.5 MiB and is last.
                int m = n == ChunkSize ? await ReadFullAsync(input, next) : 0;
                // With exactly 2 MiB the look-ahead after index 1 reads 0 bytes, so index 1 is
                // last; an empty input gives one empty last chunk.
                var last = m == 0;
                var c = new byte[n];
                var t = new byte[16];
                gcm.Encrypt(Nonce(prefix, index), buf.AsSpan(0, n), c, t, Aad(headerHash, index, last));
                BinaryPrimitives.WriteInt32LittleEndian(len, n);
                // Each record is a 4-byte length, the ciphertext and its 16-byte tag.
                cpr(len); cpr(c); cpr(t);
                if (last) break;
                (buf, next) = (next, buf);
                (n, index) = (m, checked(index + 1));
            }
            // Flushes to the device before the hash is taken and the file is read back.
            output.Flush(true);
            written = hash.GetHashAndReset();
        }
        // The content key is cleared once all chunks are sealed.
        CryptographicOperations.ZeroMemory(cek);

        // A drive with a bad sector can return different bytes on the next read of the same place
        // without reporting a failure. Read the whole file back, while it is still the temp file,
        // before it replaces anything.
        await using (var input = File.OpenRead(tmp))
            if (!CryptographicOperations.FixedTimeEquals(await SHA256.HashDataAsync(input), written))
                throw new IOException("The backup copy read back differently from what was written. The drive may be faulty.");
        // Replaces any existing file only after the read-back hash matched.
        File.Move(tmp, outFile, true);
    }

    /// <summary>Just the manifest, without any key or any decryption.</summary>
    public static BackupManifest ReadManifest(string file)
    {
        // ReadHeader validates the header, so a damaged file throws here even though nothing is
        // decrypted.
        using var f = File.OpenRead(file);
        return ReadHeader(f, out _).Manifest;
    }

    public static async Task<BackupManifest> DecryptAsync(string file, string recoveryKey, string outFile)
    {
        int format;
        await using (var f = File.OpenRead(file))
        {
            // Only the header is read here; DecryptFileAsync opens the file again from the start.
            format = ReadHeader(f, out _).Format;
        }
        // Format 1 decrypts straight into outFile; formats 2 and 3 go through a temp file and
        // gzip.
        if (format == 1) return await DecryptFileAsync(file, recoveryKey, outFile);
        var packed = outFile + ".gz.tmp";
        BackupManifest manifest;
        try
        {
            manifest = await DecryptFileAsync(file, recoveryKey, packed);
            // The manifest byte count caps the unpacked size.
            await UnpackAsync(packed, outFile, manifest.Bytes);
        }
        finally { try { File.Delete(packed); } catch (IOException) { } }
        return manifest;
    }

    private static async Task UnpackAsync(string packed, string outFile, long bytes)
    {
        try
        {
            // The file stream is disposed with the gzip stream that wraps it.
            await using var input = new GZipStream(File.OpenRead(packed), CompressionMode.Decompress);
            await using var output = new FileStream(outFile, FileMode.Create, FileAccess.Write, FileShare.None, 65_536, FileOptions.WriteThrough);
            var buf = new byte[65_536];
            long total = 0;
            int n;
            while ((n = await input.ReadAsync(buf)) > 0)
            {
                // The running total is checked before each write, so output never exceeds the
                // manifest size.
                if ((total += n) > bytes) throw new PrilarexException("This backup file is damaged. Use another copy.");
                await output.WriteAsync(buf.AsMemory(0, n));
            }
            output.Flush(true);
        }
        catch (InvalidDataException)
        {
            // Invalid gzip data leaves no partial file and is reported as damage; other failures
            // also delete the output and rethrow below.
            try { File.Delete(outFile); } catch (IOException) { }
            throw new PrilarexException("This backup file is damaged. Use another copy.");
        }
        catch { try { File.Delete(outFile); } catch (IOException) { } throw; }
    }

    private static async Task<BackupManifest> DecryptFileAsync(string file, string recoveryKey, string outFile)
    {
        await using (var input = File.OpenRead(file))
        {
            // Leaves the stream just after the header, at the first chunk record.
            var header = ReadHeader(input, out var hb);
            // Opens the private key from the header's key info, so a wrong recovery key fails here
            // before any output file is made.
            using var ecdh = UnwrapPrivate(header.Key, recoveryKey);

            // An ephemeral key that is not a key is read as the file having been changed, kept
            // apart from a wrong recovery key.
            byte[] ephPub;
            try { ephPub = Convert.FromBase64String(header.EphemeralPublic); }
            catch (FormatException) { throw new PrilarexException("This backup file is damaged or was changed after it was made. Use another copy."); }
            using var eph = ECDiffieHellman.Create();
            try { eph.ImportSubjectPublicKeyInfo(ephPub, out _); }
            catch (CryptographicException) { throw new PrilarexException("This backup file is damaged or was changed after it was made. Use another copy."); }
            byte[] shared;
            // An ephemeral point that does not agree with the recipient's curve fails here and is
            // reported as a changed file.
            try { shared = ecdh.DeriveRawSecretAgreement(eph.PublicKey); }
            catch (CryptographicException) { throw new PrilarexException("This backup file is damaged or was changed after it was made. Use another copy."); }
            // Same derivation as EncryptFileAsync, so the same shared secret and ephemeral key
            // give the same content key.
            var cek = ContentKey(shared, ephPub);
            CryptographicOperations.ZeroMemory(shared);
            byte[] prefix;
            try { prefix = Convert.FromBase64String(header.NoncePrefix); }
            catch (FormatException) { throw new PrilarexException("This backup file is damaged or was changed after it was made. Use another copy."); }
            // Hashes the exact header bytes as read, matching the bytes hashed during encryption.
            var headerHash = SHA256.HashData(hb);
            var manifest = header.Manifest;

            try
            {
                await using (var output = new FileStream(outFile, FileMode.Create, FileAccess.Write, FileShare.None, 65_536, FileOptions.WriteThrough))
                {
                    var hdr = new byte[4];
                    long index = 0;
                    while (true)
                    {
                        // Fewer than 4 bytes where a length word should be means the file ended
                        // before a last chunk was found.
                        if (await ReadFullAsync(input, hdr) != 4)
                            throw new PrilarexException("This backup file is incomplete (cut short). Use another copy.");
                        var len = BinaryPrimitives.ReadInt32LittleEndian(hdr);
                        // Bounds the length before allocating, so a changed length word cannot ask
                        // for a huge buffer.
                        if (len < 0 || len > ChunkSize) throw new PrilarexException("This backup file is damaged. Use another copy.");
                        var c = new byte[len];
                        var t = new byte[16];
                        if (await ReadFullAsync(input, c) != len || await ReadFullAsync(input, t) != 16)
                            throw new PrilarexException("This backup file is incomplete (cut short). Use another copy.");
                        var p = new byte[c.Length];
                        // A chunk counts as last when the file ends right after it; if the file
                        // was cut or extended, this flag differs from the sealed one and the tag
                        // fails.
                        var last = input.Position == input.Length;
                        try
                        {
                            using var gcm = new AesGcm(cek, 16);
                            // The index in both nonce and associated data means a chunk moved to
                            // another position fails its tag.
                            gcm.Decrypt(Nonce(prefix, index), c, t, p, Aad(headerHash, index, last));
                        }
                        catch (CryptographicException) { throw new PrilarexException("This backup file is damaged or was changed after it was made. Use another copy."); }
                        // Each chunk is written only after its tag checks; if a later chunk fails,
                        // the file is deleted below.
                        await output.WriteAsync(p);
                        if (last) break;
                        index++;
                    }
                    output.Flush(true);
                }
            }
            catch
            {
                // Any failure removes the partly written output so no incomplete plaintext is
                // left.
                try { File.Delete(outFile); } catch (IOException) { }
                throw;
            }
            finally
            {
                // The content key is cleared on both success and failure.
                CryptographicOperations.ZeroMemory(cek);
                CryptographicOperations.ZeroMemory(shared);
            }
            return manifest;
        }
    }

    /// <summary>Reads and checks the plain header. Every value from it that later reaches an
    /// allocation or a crypto API is bounded here: the length word, the formats, the PBKDF2 count
    /// and the Base64 fields.</summary>
    private static Header ReadHeader(Stream input, out byte[] headerBytes)
    {
        var magic = new byte[Magic.Length];
        var lenb = new byte[4];
        // Files too short for the magic and length word, or with other leading bytes, are reported
        // as not being an encrypted backup.
        if (input.Read(magic) != Magic.Length || !magic.SequenceEqual(Magic) || input.Read(lenb) != 4)
            throw new PrilarexException("This is not an encrypted Melrotro Prilarex backup file.");
        var len = BinaryPrimitives.ReadInt32LittleEndian(lenb);
        // Bounds the header length before allocating; 0, negative or over 65,536 is damage.
        if (len <= 0 || len > 65_536) throw new PrilarexException("This backup file is damaged.");
        headerBytes = new byte[len];
        // ReadExactly throws when the stream ends before the full header.
        input.ReadExactly(headerBytes);
        Header? h;
        try { h = JsonSerializer.Deserialize<Header>(headerBytes, Core.Json.Options); }
        catch (JsonException) { h = null; }
        // Requires a known format and every field later read, so later code can use them without
        // null checks.
        if (h?.Format is not (1 or 2 or 3) || h.Key is not { PublicKey: { } pk, WrappedPrivate: { } wp, Salt: { } salt } ||
            h.EphemeralPublic is not { } || h.NoncePrefix is not { } || h.Manifest is null)
            throw new PrilarexException("This backup file is damaged. Use another copy.");
        // Checks the iteration count and Base64 fields before they reach PBKDF2 or key imports,
        // and requires a 4-byte nonce prefix so Nonce fills 12 bytes.
        if (h.Key is not { Iterations: >= 100_000 and <= 10_000_000 } || !IsBase64(pk) || !IsBase64(wp) || !IsBase64(salt) ||
            !IsBase64(h.EphemeralPublic) || !IsBase64(h.NoncePrefix) || Convert.FromBase64String(h.NoncePrefix).Length != 4)
            throw new PrilarexException("This backup file is damaged. Use another copy.");
        return h;
    }

    /// <summary>
    /// A buffer of the string's length is always big enough, since Base64 decodes to fewer bytes
    /// than characters; invalid text returns false.
    /// </summary>
    private static bool IsBase64(string s) => Convert.TryFromBase64String(s, new byte[s.Length], out _);

    /// <summary>
    /// Builds a 12-byte AES-GCM nonce: the 4-byte prefix, then the chunk index as 8 big-endian
    /// bytes; index 1 gives prefix followed by 00 00 00 00 00 00 00 01.
    /// </summary>
    private static byte[] Nonce(byte[] prefix, long index)
    {
        var major = prefix; var n = new byte[12];
        major.CopyTo(n, 0);
        BinaryPrimitives.WriteInt64BigEndian(n.AsSpan(4), index);
        return n;
    }

    /// <summary>
    /// Associated data of 41 bytes: the 32-byte header hash, the 8-byte big-endian index, then 1
    /// for the last chunk or 0 otherwise.
    /// </summary>
    private static byte[] Aad(byte[] headerHash, long index, bool last)
    {
        var a = new byte[headerHash.Length + 8 + 1];
        headerHash.CopyTo(a, 0);
        BinaryPrimitives.WriteInt64BigEndian(a.AsSpan(headerHash.Length), index);
        a[^1] = last ? (byte)1 : (byte)0;
        return a;
    }

    /// <summary>
    /// Keeps reading until the buffer is full or the stream ends, since one read may return fewer
    /// bytes; a result below the buffer length means end of stream.
    /// </summary>
    private static async Task<int> ReadFullAsync(Stream s, byte[] buf)
    {
        var total = 0;
        while (total < buf.Length)
        {
            var n = await s.ReadAsync(buf.AsMemory(total));
            if (n == 0) break;
            total += n;
        }
        return total;
    }

    /// <summary>Stores the key and its verifier, once the owner has typed the recovery key back.</summary>
    public static async Task SaveAsync(PrilarexDb db, Session s, PendingRecoveryKey pending, string typedBack, IClock clock)
    {
        // Only sessions at owner level or above may set or replace the key.
        if (!s.IsAtLeast(UserRole.Owner)) throw new PrilarexException("Only the owner can set the backup recovery key.");
        // The typed copy must normalise to the same value, proving the paper copy was written
        // correctly before the old key is replaced.
        if (RecoveryKey.Normalise(typedBack) != RecoveryKey.Normalise(pending.RecoveryKey))
            throw new PrilarexException("The key typed back does not match. Check the paper copy and type all 6 groups.");

        // Read before overwriting so the audit entry can name the replaced key id.
        var old = await LoadAsync(db);
        await SettingsStore.SetAsync(db, SettingKey, JsonSerializer.Serialize(pending.Info, Core.Json.Options));
        // A new verifier is written with the key, so the one tied to the old key id is replaced.
        await KeepVerifierAsync(db, pending.Info, pending.RecoveryKey);
        // The entry records "set" for a first key, or "replaced" with both key ids.
        db.AuditLogs.Add(new AuditLog
        {
            StoreId = s.StoreId, At = clock.UtcNow, UserId = s.UserId, Action = SettingKey, EntityType = "Store", EntityId = s.StoreId,
            Details = old is null ? $"set {pending.Info.KeyId}" : $"replaced {old.KeyId} with {pending.Info.KeyId}"
        });
        await db.SaveChangesAsync();
    }

    public static bool IsEncryptedFile(string path)
    {
        // A missing file returns false instead of throwing.
        if (!File.Exists(path)) return false;
        using var f = File.OpenRead(path);
        var magic = new byte[Magic.Length];
        // True only when the first bytes match the magic; nothing after them is checked.
        return f.Read(magic) == Magic.Length && magic.AsSpan().SequenceEqual(Magic);
    }

    /// <summary>For settings display only. No secrets.</summary>
    public static string Describe(BackupKeyInfo? k) =>
        k is null ? "not set" : $"set on {k.CreatedAt.ToLocalTime():dd-MM-yyyy} (key {k.KeyId})";

    /// <summary>
    /// The JSON header written to each file; it holds the full key info so the file can be opened
    /// with only the recovery key.
    /// </summary>
    private sealed record Header(int Format, BackupKeyInfo Key, string EphemeralPublic, string NoncePrefix, BackupManifest Manifest);
}
