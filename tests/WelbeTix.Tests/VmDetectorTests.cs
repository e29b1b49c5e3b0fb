using System.Diagnostics;
using Xunit;

namespace WelbeTix.Tests;

public class VmDetectorTests
{
    [Fact]
    public void Check_ReportsRunningGuestToolAndRemoteControlProcesses()
    {
        // On Linux a process's name is its file name: run copies of `sleep` under the watched names.
        string dir = Directory.CreateTempSubdirectory("welbetix_vm_").FullName;
        var started = new List<Process>();
        try
        {
            // One guest-tool name and one remote-control name, so a single check sets both flags.
            foreach (string name in new[] { "vboxservice", "anydesk" })
            {
                string exe = Path.Combine(dir, name);
                File.Copy("/bin/sleep", exe);
                // The 300-second sleep keeps each copy alive through the check; the finally block
                // ends it early.
                started.Add(Process.Start(exe, "300"));
            }

            var result = VmDetector.Check();

            Assert.True(result.IsVirtualMachine);
            Assert.True(result.IsRemoteDesktop);
            Assert.Equal("VirtualBox", result.VmType);
            Assert.Contains("Tiến trình Guest Tools đang chạy trong VM: vboxservice", result.Indicators);
            Assert.Contains("Tiến trình điều khiển từ xa đang chạy: anydesk", result.Indicators);
        }
        finally
        {
            foreach (var p in started)
            {
                // Kill and wait before deleting the directory, while the copies are still running.
                p.Kill();
                p.WaitForExit();
            }
            Directory.Delete(dir, true);
        }
    }
}
