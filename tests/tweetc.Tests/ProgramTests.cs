using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace tweetc.Tests
{
    /// <summary>
    /// Runs a copy of the built program as a child process, with HOME pointed at a fresh folder
    /// so its remembered settings start empty.
    /// </summary>
    sealed class Session : IDisposable
    {
        static readonly string Built = AppContext.BaseDirectory.Replace(Path.Combine("tests", "tweetc.Tests"), Path.Combine("src", "tweetc"));

        readonly string dir = Directory.CreateTempSubdirectory("tweetc").FullName;

        string App => Path.Combine(dir, "app");

        public Session()
        {
            Directory.CreateDirectory(Path.Combine(dir, "home", ".local", "share"));
            Directory.CreateDirectory(App);
            foreach (var file in Directory.GetFiles(Built))
                File.Copy(file, Path.Combine(App, Path.GetFileName(file)));
        }

        public (int Exit, string Output) Run(string input, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(App, "tweetc.dll"));
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            start.Environment["HOME"] = Path.Combine(dir, "home");
            using var process = Process.Start(start);
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000));
            return (process.ExitCode, output + error.Result);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }
    }

    public class ProgramTests
    {
        [Theory]
        [InlineData("-h")]
        [InlineData("-?")]
        public void HelpPrintsUsageAndExits(string option)
        {
            using var session = new Session();
            var (exit, output) = session.Run("", option, "Hi Mom!");
            Assert.Equal(0, exit);
            Assert.Contains("usage: tweetc [option] [message]", output);
            Assert.DoesNotContain("user name:", output);
        }

        [Fact]
        public void EmptyUserNameEndsBeforeAnyRequest()
        {
            using var session = new Session();
            var (exit, output) = session.Run("\n");
            Assert.Equal(0, exit);
            Assert.Equal("user name: ", output);
        }
    }
}
