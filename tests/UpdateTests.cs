using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace OfficeCleaner.Tests
{
    public class UpdateTests
    {
        [Fact]
        public async Task NewerVersionIsFoundAndSwappedIn()
        {
            string dir = TestData.NewFolder();
            try
            {
                string list = Path.Combine(dir, "latest.txt"), exe = Path.Combine(dir, "OfficeCleaner.exe");
                string newExe = new Uri(Path.Combine(dir, "new.exe")).AbsoluteUri;
                File.WriteAllText(Path.Combine(dir, "new.exe"), "new");
                File.WriteAllText(exe, "old");

                // The test expects 1.0.1 to be above AppInfo.Version; the CRLF line ends are split
                // away.
                File.WriteAllText(list, "1.0.1\r\n" + newExe + "\r\n");
                var update = await UpdateService.FindUpdateAsync(new Uri(list).AbsoluteUri);
                Assert.Equal(new[] { "1.0.1", newExe }, update);
                await UpdateService.InstallAsync(update[1], exe);
                Assert.Equal("new", File.ReadAllText(exe));
                Assert.Equal("old", File.ReadAllText(exe + ".old"));

                // An equal version isn't newer, so the result is null; a plain "\n" line end
                // parses as well.
                File.WriteAllText(list, AppInfo.Version + "\n" + newExe);
                Assert.Null(await UpdateService.FindUpdateAsync(new Uri(list).AbsoluteUri));

                // The list file doesn't exist, so the download is expected to throw.
                await Assert.ThrowsAnyAsync<Exception>(
                    () => UpdateService.FindUpdateAsync(new Uri(Path.Combine(dir, "none.txt")).AbsoluteUri));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
