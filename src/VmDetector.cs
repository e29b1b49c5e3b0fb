using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Net;
using Microsoft.Win32;

namespace WelbeTix
{
    /// <summary>
    /// Phát hiện môi trường máy ảo (VM), Sandbox và Remote Desktop qua nhiều lớp kiểm tra.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class VmDetector
    {
        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int nIndex);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr GetModuleHandle(string lpModuleName);

        public class VmCheckResult
        {
            public bool IsVirtualMachine { get; set; } = false;
            public bool IsRemoteDesktop { get; set; } = false;
            public string VmType { get; set; } = "none";
            public List<string> Indicators { get; set; } = new List<string>();
        }

        public static VmCheckResult Check()
        {
            var result = new VmCheckResult();

            // 1. RDP Detection
            CheckRemoteDesktop(result);

            // 2. Sandbox Detection
            CheckSandbox(result);

            // 3. BIOS/Registry Detection
            bool hostIsPhysical = CheckSystemInfo(result);

            // 4. VM Services Detection
            CheckVmServices(result);

            // 5. Hardware MAC & Model Detection
            CheckHardwareModel(result, hostIsPhysical);

            return result;
        }

        private const int SM_REMOTESESSION = 0x1000;

        // Danh sách phần cứng vật lý bản địa tránh doa nhầm
        private static readonly string[] PhysicalVendors = new[] {
            "dell", "hp", "hewlett-packard", "lenovo", "asus", "asustek", "acer", "msi",
            "micro-star", "gigabyte", "apple", "samsung", "toshiba", "sony", "huawei",
            "xiaomi", "lg electronics", "panasonic", "fujitsu", "framework", "clevo",
            "razer", "alienware", "dynabook", "surface"
        };

        private static void CheckSandbox(VmCheckResult result)
        {
            try
            {
                // Kiểm tra dll của Sandboxie
                if (GetModuleHandle("SbieDll.dll") != IntPtr.Zero)
                {
                    result.IsVirtualMachine = true;
                    if (result.VmType == "none") result.VmType = "Sandboxie";
                    result.Indicators.Add("Phát hiện thư viện SbieDll.dll của Sandboxie trong tiến trình");
                }

                // Kiểm tra tài khoản guest của Windows Sandbox
                string username = Environment.UserName;
                if (string.Equals(username, "WDAGUtilityAccount", StringComparison.OrdinalIgnoreCase))
                {
                    result.IsVirtualMachine = true;
                    if (result.VmType == "none") result.VmType = "Windows Sandbox";
                    result.Indicators.Add("Tài khoản người dùng Windows Sandbox: WDAGUtilityAccount");
                }
            }
            catch { }
        }

        private static void CheckRemoteDesktop(VmCheckResult result)
        {
            try
            {
                // Lớp 1: Windows API SM_REMOTESESSION
                if (GetSystemMetrics(SM_REMOTESESSION) != 0)
                {
                    result.IsRemoteDesktop = true;
                    result.Indicators.Add("Windows SM_REMOTESESSION = true");
                }

                // Lớp 2: Environment Variable
                string sessionName = Environment.GetEnvironmentVariable("SESSIONNAME");
                if (sessionName != null && sessionName.StartsWith("RDP", StringComparison.OrdinalIgnoreCase))
                {
                    result.IsRemoteDesktop = true;
                    result.Indicators.Add($"SESSIONNAME = {sessionName}");
                }
            }
            catch { }
        }

        private static bool CheckSystemInfo(VmCheckResult result)
        {
            bool physicalIndicatorFound = false;
            try
            {
                string[] keys = {
                    @"HARDWARE\DESCRIPTION\System\BIOS",
                    @"HARDWARE\DESCRIPTION\System"
                };

                // Danh sách các thành phần tố giác VM bắt buộc kèm theo ngữ cảnh (product/vendor)
                (string pattern, string vmType)[] vmPatterns = {
                    ("vmware", "VMware"),
                    ("virtualbox", "VirtualBox"),
                    ("innotek", "VirtualBox"),
                    ("qemu", "QEMU/KVM"),
                    ("kvm", "QEMU/KVM"),
                    ("parallels", "Parallels"),
                    ("xen", "Xen"),
                    ("bochs", "Bochs"),
                    ("virtual machine", "Hyper-V"),
                    ("virtual platform", "Virtual Machine")
                };

                foreach (string key in keys)
                {
                    try
                    {
                        using RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key);
                        if (rk == null) continue;

                        foreach (string valueName in rk.GetValueNames())
                        {
                            string val = rk.GetValue(valueName)?.ToString()?.ToLowerInvariant();
                            if (string.IsNullOrWhiteSpace(val)) continue;

                            // Kiểm tra Manufacturer/Product/ProductName của định danh máy chủ vật lý
                            if (valueName.Contains("Manufacturer", StringComparison.OrdinalIgnoreCase) ||
                                valueName.Contains("Product", StringComparison.OrdinalIgnoreCase))
                            {
                                foreach (string pv in PhysicalVendors)
                                {
                                    if (val.Contains(pv))
                                    {
                                        physicalIndicatorFound = true;
                                        break;
                                    }
                                }
                            }

                            foreach (var (pat, vmType) in vmPatterns)
                            {
                                if (val.Contains(pat))
                                {
                                    if (pat == "virtual machine")
                                    {
                                        if (!val.Contains("virtual")) continue;
                                    }

                                    result.IsVirtualMachine = true;
                                    if (result.VmType == "none") result.VmType = vmType;
                                    result.Indicators.Add($"Registry [{key}\\{valueName}] chứa '{pat}'");
                                }
                            }
                        }
                    }
                    catch { continue; }
                }
            }
            catch { }
            return physicalIndicatorFound;
        }

        private static void CheckVmServices(VmCheckResult result)
        {
            try
            {
                // Đấu đuôi Guest Tools tiến trình
                (string procName, string vmType)[] vmGuestTools = {
                    ("vmtoolsd", "VMware"), ("vmwaretray", "VMware"), ("vmwareuser", "VMware"),
                    ("vboxservice", "VirtualBox"), ("vboxtray", "VirtualBox"), ("vboxclient", "VirtualBox"),
                    ("prl_tools", "Parallels"), ("prl_cc", "Parallels"),
                    ("qemu-ga", "QEMU/KVM"), ("spice-vdagent", "QEMU/KVM")
                };

                // Đấu đuôi phần mềm điều khiển từ xa
                (string procName, string remoteType)[] remoteTools = {
                    ("teamviewer", "TeamViewer"), ("tv_w32", "TeamViewer"),
                    ("anydesk", "AnyDesk"), ("remoting_host", "Chrome Remote Desktop"), ("remoting_desktop", "Chrome Remote Desktop"),
                    ("quickassist", "Quick Assist"), ("screenconnect", "ScreenConnect"),
                    ("splashtop", "Splashtop"), ("meshagent", "MeshCentral"), ("supremo", "Supremo"),
                    ("aeroadmin", "AeroAdmin"), ("tvnserver", "TightVNC"), ("winvnc", "VNC")
                };

                var running = Process.GetProcesses().Select(p => p.ProcessName.ToLowerInvariant()).ToHashSet();

                foreach (var tool in vmGuestTools)
                {
                    if (running.Contains(tool.procName))
                    {
                        result.IsVirtualMachine = true;
                        if (result.VmType == "none") result.VmType = tool.vmType;
                        result.Indicators.Add($"Tiến trình Guest Tools đang chạy trong VM: {tool.procName}");
                    }
                }

                foreach (var tool in remoteTools)
                {
                    if (running.Contains(tool.procName))
                    {
                        result.IsRemoteDesktop = true;
                        if (result.VmType == "none") result.VmType = tool.remoteType;
                        result.Indicators.Add($"Tiến trình điều khiển từ xa đang chạy: {tool.procName}");
                    }
                }

                // Kiểm tra Drivers
                string sys32 = Environment.GetFolderPath(Environment.SpecialFolder.System);
                if (string.IsNullOrWhiteSpace(sys32))
                {
                    sys32 = @"C:\Windows\System32";
                }
                string driversPath = Path.Combine(sys32, "drivers");
                (string fileName, string vmType)[] vmDrivers = {
                    ("vmmouse.sys", "VMware"),
                    ("vmhgfs.sys", "VMware"),
                    ("vboxguest.sys", "VirtualBox"),
                    ("vboxmouse.sys", "VirtualBox")
                };

                foreach (var drv in vmDrivers)
                {
                    string fullPath = Path.Combine(driversPath, drv.fileName);
                    if (File.Exists(fullPath))
                    {
                        result.IsVirtualMachine = true;
                        if (result.VmType == "none") result.VmType = drv.vmType;
                        result.Indicators.Add($"Phát hiện driver máy ảo đặc trưng trong System32\\drivers: {drv.fileName}");
                    }
                }
            }
            catch { }
        }

        private static void CheckHardwareModel(VmCheckResult result, bool isPhysicalHost = false)
        {
            try
            {
                // Kiểm tra dải MAC Address của card mạng
                var interfaces = NetworkInterface.GetAllNetworkInterfaces();
                string[] vmMacPrefixes = {
                    "00-05-69", "00-0C-29", "00-1C-14", "00-50-56", // VMware
                    "08-00-27", "0A-00-27",                         // VirtualBox
                    "00-1C-42",                                     // Parallels
                    "00-15-5D",                                     // Microsoft Hyper-V
                    "52-54-00"                                      // QEMU/KVM
                };

                string[] vmInterfaceNames = {"vmnet", "host-only", "loopback", "virtualbox host-only", "vethernet", "pseudo", "teredo", "isatap", "tunnel", "tap", "tun", "wsl", "bluetooth", "docker", "npcap"};

                foreach (var nic in interfaces)
                {
                    // Chỉ bắt card mạng đang thực sự nối ra Internet và có gateway hợp lệ (không phải mạng Host-Only/Loopback)
                    if (nic.OperationalStatus == OperationalStatus.Up && 
                        nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                        nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    {
                        string name = nic.Name.ToLowerInvariant();
                        string desc = nic.Description.ToLowerInvariant();

                        bool isVmAdapter = false;
                        foreach (string pfx in vmInterfaceNames)
                        {
                            if (name.Contains(pfx) || desc.Contains(pfx))
                            {
                                isVmAdapter = true;
                                break;
                            }
                        }

                        // Phải đảm bảo card mạng này có Gateway (đi ra mạng Internet thực)
                        bool hasGateway = !isVmAdapter && nic.GetIPProperties().GatewayAddresses.Any(g => 
                            g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && 
                            !g.Address.Equals(System.Net.IPAddress.Any) &&
                            !g.Address.ToString().StartsWith("0."));

                        if (!isVmAdapter && hasGateway)
                        {
                            string mac = nic.GetPhysicalAddress().ToString(); // VD: 000C29AABBCC
                            if (mac.Length >= 6)
                            {
                                // Chuẩn hóa sang định dạng XX-XX-XX
                                string prefix = $"{mac.Substring(0, 2)}-{mac.Substring(2, 2)}-{mac.Substring(4, 2)}";

                                foreach (string vmPfx in vmMacPrefixes)
                                {
                                    if (prefix.Equals(vmPfx, StringComparison.OrdinalIgnoreCase))
                                    {
                                        result.IsVirtualMachine = true;
                                        if (result.VmType == "none")
                                        {
                                            result.VmType = vmPfx switch
                                            {
                                                "00-05-69" or "00-0C-29" or "00-1C-14" or "00-50-56" => "VMware",
                                                "08-00-27" or "0A-00-27" => "VirtualBox",
                                                "00-1C-42" => "Parallels",
                                                "00-15-5D" => "Hyper-V",
                                                "52-54-00" => "QEMU/KVM",
                                                _ => "Virtual Machine"
                                            };
                                        }
                                        result.Indicators.Add($"MAC card mạng chính ra Internet mang tiền tố ảo hóa: {prefix} ({nic.Name})");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }
    }
}
