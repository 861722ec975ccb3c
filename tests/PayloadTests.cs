using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace SelreZo.Tests;

public class PayloadTests
{
    [Fact]
    public void AnAppendedZipIsFoundAndReadFromTheSetupFile()
    {
        // The test run's copy of the setup exe, which carries no payload of its own.
        var self = Installer.SelfPath;
        var length = new FileInfo(self).Length;
        Assert.False(Payload.Exists);
        Assert.Equal(length, Payload.StubLength);

        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            using (var writer = new StreamWriter(archive.CreateEntry("AlsaTro.exe").Open()))
            {
                writer.Write("launcher");
            }
            archive.CreateEntry("resources/app.asar");
        }
        using (var file = new FileStream(self, FileMode.Append))
        {
            zip.WriteTo(file);
        }
        try
        {
            Assert.True(Payload.Exists);
            Assert.Equal(length, Payload.StubLength);
            using var archive = Payload.OpenArchive();
            Assert.Equal(new[] { "AlsaTro.exe", "resources/app.asar" }, archive.Entries.Select(e => e.FullName));
            using var reader = new StreamReader(archive.Entries[0].Open());
            Assert.Equal("launcher", reader.ReadToEnd());
        }
        finally
        {
            using var file = new FileStream(self, FileMode.Open);
            file.SetLength(length);
        }
    }
}
