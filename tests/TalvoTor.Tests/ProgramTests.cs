/*
 * Starts the program twice and expects the second start to exit with code 0 within ten seconds,
 * while the first keeps running.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TalvoTor.Tests {
    public class ProgramTests {
        [Fact]
        public void ASecondStartExitsWhileTheFirstRuns() {
            // Mono names other Mono processes after its own binary, so the program runs under a copy named as on Windows.
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var launcher = Path.Combine(folder, "TalvoTor");
            Directory.CreateDirectory(folder);
            File.Copy(Process.GetCurrentProcess().MainModule.FileName, launcher);
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TalvoTor.exe");
            // The runtime copy is given the program's path as its argument.
            using (var first = Process.Start(launcher, exe)) {
                try {
                    // A false result means the first instance was still running after five
                    // seconds.
                    Assert.False(first.WaitForExit(5000));
                    using (var second = Process.Start(launcher, exe)) {
                        Assert.True(second.WaitForExit(10000));
                        Assert.Equal(0, second.ExitCode);
                    }
                    Assert.False(first.HasExited);
                } finally {
                    // Kept in finally so that a failed assertion still ends the first instance and
                    // removes the copied runtime.
                    first.Kill();
                    first.WaitForExit();
                    Directory.Delete(folder, true);
                }
            }
        }
    }
}
