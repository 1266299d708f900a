using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.IO.Compression;

namespace GalvoTro.Accounting.MigrationHub.Engine;

/// <summary>
/// Opens a migration file made by Norbeza+ Mini Billing's data migration export.
///
/// It comes in as an ordinary source format, through the normal Map → Check → Import path,
/// so every check this tool has applies to it unchanged.
///
/// The file is AES-256-GCM over gzipped JSON, with the magic bound in as AEAD associated data.
/// The JSON is already in Dell's sections and columns, so this reader writes no mapping: it sets
/// the section, keeps the column names, labels the source, and hands over.
/// </summary>
public static class MiniBillingReader
{
    const string Magic = "DPMIG1";
    const int Iterations = 600_000;
    const long MaxBytes = 200L * 1024 * 1024;

    public static SourceReadResult Read(string path, string password)
    {
        var fi = new FileInfo(path);
        if (!fi.Exists) throw new FileNotFoundException("The file was not found.");
        // The smallest valid file is 51 bytes: a 50-byte header (6 magic, 16 salt, 12 nonce, 16
        // tag) plus at least one byte of ciphertext. The upper bound is 200 MiB.
        if (fi.Length is < 51 or > MaxBytes) throw new InvalidDataException("This is not a Mini Billing migration file.");

        var blob = File.ReadAllBytes(path);
        if (Encoding.ASCII.GetString(blob, 0, 6) != Magic) throw new InvalidDataException("This is not a Mini Billing migration file.");

        // Fixed layout: magic 0–5, salt 6–21, nonce 22–33, tag 34–49, ciphertext from 50 to the
        // end.
        var salt = blob[6..22];
        var nonce = blob[22..34];
        var tag = blob[34..50];
        var ct = blob[50..];

        byte[] plain;
        try
        {
            // PBKDF2-SHA256 with 600,000 iterations gives a 32-byte key, which is what AES-256
            // needs. Changing the iterations or the hash makes existing files unreadable.
            var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
            plain = new byte[ct.Length];
            // The magic goes in as associated data: it is not secret, but it must be authenticated.
            using var aes = new AesGcm(key, 16);
            aes.Decrypt(nonce, ct, tag, plain, Encoding.ASCII.GetBytes(Magic));
        }
        catch (AuthenticationTagMismatchException)
        {
            // A wrong password and altered bytes both fail the same tag check, so the two cases
            // cannot be told apart. Other exceptions are not caught here.
            throw new InvalidDataException("Wrong password, or the file has been changed.");
        }

        using var gz = new GZipStream(new MemoryStream(plain), CompressionMode.Decompress);
        using var mem = new MemoryStream();
        var buf = new byte[81920];
        int r;
        while ((r = gz.Read(buf, 0, buf.Length)) > 0)
        {
            // The cap is checked while inflating, so a small file that expands past 200 MiB stops
            // before the buffer grows beyond the limit.
            if (mem.Length + r > MaxBytes) throw new InvalidDataException("The file is too large.");
            mem.Write(buf, 0, r);
        }

        // Web defaults match property names case-insensitively and in camelCase.
        var data = JsonSerializer.Deserialize<Data>(mem.ToArray(), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        if (data == null || data.Format != "norbeza-minibilling") throw new InvalidDataException("This is not a Mini Billing migration file.");
        // Any version other than 1 is refused.
        if (data.Version != 1) throw new InvalidDataException("This file was made by a newer Mini Billing. Update the Migration Hub.");

        var result = new SourceReadResult { CompanyName = data.Shop };
        foreach (var t in data.Tables ?? [])
        {
            // Each table's section must exist in DellSchema, and every row must have exactly as
            // many cells as there are headers. One bad table rejects the whole file.
            if (DellSchema.Find(t.Section) == null || t.Rows.Any(r => r.Length != t.Headers.Length))
                throw new InvalidDataException("The file is damaged.");

            result.Tables.Add(new RawTable
            {
                Name = t.Name,
                Origin = "Mini Billing",
                Headers = t.Headers,
                Rows = t.Rows,
                KnownSection = t.Section       // decided by the app, not by a name guess
            });
        }

        // The export time is shown in local time.
        result.Notes.Add($"Exported from {data.Shop} on {data.ExportedUtc.ToLocalTime():dd MMM yyyy, HH:mm}. Dues and stock are as on that day.");
        result.Notes.AddRange(data.Notes ?? []);
        return result;
    }

    sealed record Data(
        string? Format, int Version, string? Shop, string? Gstin, DateTime ExportedUtc,
        List<string>? Notes, List<Table>? Tables);

    sealed record Table(string? Section, string? Name, string[] Headers, List<string[]> Rows);
}
