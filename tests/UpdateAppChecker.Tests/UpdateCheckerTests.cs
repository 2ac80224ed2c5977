/*
 * Tests the update checker's options file, its check modes and its URL download helper against
 * files in a private temp folder and a local HTTP listener. Each test gets a fresh folder from the
 * field initializer, which xUnit runs once per test instance, and Dispose removes that folder with
 * everything in it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace UpdateAppChecker.Tests
{
    public class UpdateCheckerTests : IDisposable
    {
        readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public void Dispose() => Directory.Delete(_folder, true);

        [Fact]
        public void LoadCreatesCommentedDefaultsReadsEditsAndReplacesUnreadableFiles()
        {
            var path = Path.Combine(_folder, "options.json");
            var created = UpdateCheckerOptions.Load(path, "2023.04.25");
            Assert.Equal(UpdateCheckModeEm.NeedToInit, created.UpdateCheckMode);
            Assert.Equal("2023.04.25", created.Version);
            Assert.Contains("'options.json'", created.DistributiveOptionsPath);
            var defaults = File.ReadAllText(path);
            // The pattern counts block comments with no asterisk inside them, so the default file
            // must hold exactly three such comments.
            Assert.Equal(3, Regex.Matches(defaults, @"/\*[^*]+\*/").Count);
            Assert.Contains("\"NeedToInit\"/*", defaults);

            // Only the values just before each comment are swapped, so the comments must still
            // parse when the file is loaded again.
            var edited = Regex.Replace(defaults.Replace("\"NeedToInit\"/*", "\"ByDistributive\"/*").Replace("5000/*", "1234/*")
                , "\"YandexVersionRegEx\": \"[^\"]*\"", "\"YandexVersionRegEx\": \"v(?<version>[0-9]+)[.]zip\"");
            File.WriteAllText(path, edited);
            var loaded = UpdateCheckerOptions.Load(path, "2023.04.25");
            Assert.Equal(UpdateCheckModeEm.ByDistributive, loaded.UpdateCheckMode);
            Assert.Equal(1234, loaded.TimeOutMilliseconds);
            Assert.Equal("v(?<version>[0-9]+)[.]zip", loaded.YandexVersionRegEx);
            Assert.Equal("7", loaded.YandexVersionRegex.Match("a v7.zip").Groups["version"].Value);
            // A file that loads cleanly is left byte for byte as the user wrote it, comments
            // included.
            Assert.Equal(edited, File.ReadAllText(path));

            // The third case is valid JSON whose regex "(" cannot compile, so a bad pattern counts
            // as unreadable just like bad JSON or an empty file.
            foreach (var unreadable in new[] { "not json", "", edited.Replace("v(?<version>[0-9]+)[.]zip", "(") })
            {
                File.WriteAllText(path, unreadable);
                Assert.Equal(UpdateCheckModeEm.NeedToInit, UpdateCheckerOptions.Load(path, "2023.04.25").UpdateCheckMode);
                // Each unreadable file is overwritten with exactly the text that was first
                // created.
                Assert.Equal(defaults, File.ReadAllText(path));
            }
        }

        [Fact]
        public async Task CheckForUpdateBlocksUntilInitAndGoesOnWithoutCheck()
        {
            var path = Path.Combine(_folder, "options.json");
            var checker = new UpdateChecker(path, "2023.04.25", "2023.04.25");
            // While the mode is NeedToInit the check reports false.
            Assert.False(await checker.CheckForUpdate());
            File.WriteAllText(path, File.ReadAllText(path).Replace("\"NeedToInit\"/*", "\"NoCheck\"/*"));
            // The same instance sees the edited file, so the options are read again on each call
            // rather than cached at construction.
            Assert.True(await checker.CheckForUpdate());
        }

        [Fact]
        public async Task GetUrlContentGivesBytesNullOnFailureAndTimesOut()
        {
            // Binding port 0 gets a free port from the system; stopping the listener releases it
            // for HttpListener.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var prefix = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
            free.Stop();
            var body = Encoding.UTF8.GetBytes("2023.05.01.txt");
            using var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var context = await listener.GetContextAsync();
                    var path = context.Request.Url!.AbsolutePath;
                    if (path == "/silent")
                    {
                        // The context is never answered, so the client waits until its timeout
                        // runs out.
                        continue;
                    }
                    if (path == "/found")
                    {
                        context.Response.OutputStream.Write(body);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            });

            Assert.Equal(body, await DownloadExtention.GetUrlContent(prefix + "found"));
            // A 404 gives null instead of an exception.
            Assert.Null(await DownloadExtention.GetUrlContent(prefix + "missing"));
            // A 300 ms timeout against the silent path surfaces as TaskCanceledException.
            await Assert.ThrowsAsync<TaskCanceledException>(() => DownloadExtention.GetUrlContent(prefix + "silent", TimeSpan.FromMilliseconds(300)));
        }
    }
}
