// STAND-IN: the update feed the app's Velopack engine reads over loopback, in place of the vendor's
// release host. At start it writes, under <stateDir>/feed/tiktok/win/ (the path of UpdateFeed.Release),
// one release newer than the app's own version (its assembly version, 1.0.0 unless set): Velopack's
// releases.win.json (size, SHA1, SHA256, notes) and the package it names, a .nupkg (a zip) holding the
// nuspec Velopack reads back; it carries no program, as nothing here installs it.
// The app reads it with TSD_UPDATE_FEED=http://127.0.0.1:<feedHttpPort>/tiktok/win/.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;

static class Feed
{
    const string Id = "DaltaNex", Version = "1.1.0", Channel = "win";
    const string Notes = "# What's new in 1.1.0\n\n- **Faster** episode lists\n- Subtitles keep the language you chose\n- Merging no longer stops at a missing episode";

    /// <summary>Writes the release and its package into <paramref name="feedDir"/>.</summary>
    public static void Fill(string feedDir)
    {
        var dir = Directory.CreateDirectory(Path.Combine(feedDir, "tiktok", Channel)).FullName;
        var file = $"{Id}-{Version}-full.nupkg";
        var package = Path.Combine(dir, file);
        File.Delete(package);
        using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
        using (var nuspec = zip.CreateEntry(Id + ".nuspec").Open())
        {
            XNamespace ns = "http://schemas.microsoft.com/packaging/2010/07/nuspec.xsd";
            new XDocument(new XElement(ns + "package", new XElement(ns + "metadata",
                new XElement(ns + "id", Id), new XElement(ns + "version", Version)))).Save(nuspec);
        }

        var bytes = File.ReadAllBytes(package);
        var asset = new
        {
            PackageId = Id, Version, Type = "Full", FileName = file,
            SHA1 = Convert.ToHexString(SHA1.HashData(bytes)), SHA256 = Convert.ToHexString(SHA256.HashData(bytes)),
            Size = bytes.LongLength, NotesMarkdown = Notes,
        };
        File.WriteAllText(Path.Combine(dir, $"releases.{Channel}.json"), JsonSerializer.Serialize(new { Assets = new[] { asset } }));
    }
}
