/*
 * Command-line helper that acts on the verb in its first argument. install-service prepares an
 * installed app folder by setting file permissions, writing an HKLM product key and all-users
 * shortcuts, and installing the TAP driver with tapinstall.exe; it then recreates the Windows
 * service by running a helper executable and adjusts the service with sc.exe and the registry.
 * uninstall-service removes the service, the driver, the shortcuts and the product key, and
 * route-service hands the process to the service control manager to run RouteService. Every
 * external tool goes through RunProcess, which captures its output into a ProcessResult, and the
 * RunSc wrappers decide which non-zero exits to tolerate. Log writes progress to a file under the
 * common application data folder and never throws, and Main turns any exception that escapes into
 * exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

internal static class Program
{
    /// <summary>
    /// Name used by sc.exe, ServiceController and ServiceExists, which compares it
    /// case-insensitively; ConfigureFlowVpnService also hard-codes the same name in its registry
    /// path, so the two must change together.
    /// </summary>
    private const string ServiceName = "FlowVPNService";
    private const string ServiceDisplayName = "FlowVPN Service";

    /// <summary>
    /// Returns 0 on success and 1 for a missing or unknown verb, a failed install check or any
    /// exception; the verb is lower-cased first, so INSTALL-SERVICE is accepted as well.
    /// </summary>
    private static int Main(string[] args)
    {
        try
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Expected install-service, uninstall-service, or route-service.");
                return 1;
            }

            switch (args[0].ToLowerInvariant())
            {
                case "install-service":
                    // Optional positional arguments after the verb; absent ones become null, and a
                    // null or blank path falls back to the default location inside InstallService.
                    return InstallService(args.Length > 1 ? args[1] : null, args.Length > 2 ? args[2] : null, args.Length > 3 ? args[3] : null);
                case "uninstall-service":
                    return UninstallService();
                case "route-service":
                    // ServiceBase.Run blocks while RouteService runs under the service control
                    // manager, so 0 is returned only after the service stops.
                    ServiceBase.Run(new RouteService());
                    return 0;
                default:
                    Console.Error.WriteLine("Unknown command: " + args[0]);
                    return 1;
            }
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(exception);
            return 1;
        }
    }

    /// <summary>
    /// Steps run in a fixed order: permissions, product key and shortcuts first, then the TAP
    /// driver, whose failure returns 1 before any existing service is touched. An existing service
    /// is stopped, deleted and polled for removal before the helper executable registers it again,
    /// and the registry and service configuration are applied only after ServiceExists confirms it.
    /// Steps that already ran are not undone when a later check returns 1.
    /// </summary>
    private static int InstallService(string flowTcpPath, string logonUser, string userDomain)
    {
        if (string.IsNullOrWhiteSpace(flowTcpPath))
        {
            // Default is a fixed executable path inside a subfolder of this program's own base
            // directory.
            flowTcpPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FlowTCP", "FlowTCP.exe");
        }

        if (!File.Exists(flowTcpPath))
        {
            Console.Error.WriteLine("FlowTCP.exe not found: " + flowTcpPath);
            return 1;
        }

        // The app directory is the parent of the folder holding the executable, e.g.
        // C:\App\Sub\Tool.exe gives C:\App; the TAP folder, shortcut target and permission paths
        // are all resolved from it.
        var appDirectory = Directory.GetParent(Path.GetDirectoryName(flowTcpPath)).FullName;
        ApplyInstallPermissions(appDirectory);

        WriteNativeProductRegistry(appDirectory);

        CreateShortcuts(appDirectory);

        // Returning here leaves any previously installed service as it was.
        if (!InstallTapDriver(appDirectory))
        {
            Console.Error.WriteLine("TAP driver was not installed.");
            Log("TAP driver was not installed.");
            return 1;
        }

        // WaitForServiceDeleted polls for up to 15 seconds but never throws on timeout;
        // StopServiceIfNeeded, by contrast, throws if the service does not stop in time.
        if (ServiceExists(ServiceName))
        {
            StopServiceIfNeeded();
            RunScAllowingMissing("delete", ServiceName);
            WaitForServiceDeleted(ServiceName, TimeSpan.FromSeconds(15));
        }

        // The helper executable creates the service itself; success is judged by the ServiceExists
        // check below, not by the helper's exit code.
        TryInstallFlowTcpService(flowTcpPath);
        if (!ServiceExists(ServiceName))
        {
            Console.Error.WriteLine("Service was not created.");
            Log("Service was not created.");
            return 1;
        }

        // Runs only once the service exists, so a failed service creation leaves these registry
        // values untouched.
        WriteTunSafeAllUsers();

        ConfigureFlowVpnService();

        Log("FlowVPNService installed and configured. Service startup is deferred until the app connects.");
        return 0;
    }

    /// <summary>
    /// Unlike install, it locates the TAP tools under this executable's own base directory; it
    /// returns 0 whenever it completes, while a failing sc.exe call or a stop timeout still throws
    /// into Main.
    /// </summary>
    private static int UninstallService()
    {
        if (ServiceExists(ServiceName))
        {
            StopServiceIfNeeded();
            RunScAllowingMissing("delete", ServiceName);
            WaitForServiceDeleted(ServiceName, TimeSpan.FromSeconds(15));
        }

        RemoveTapDriver(AppDomain.CurrentDomain.BaseDirectory);
        DeleteShortcuts();
        DeleteNativeProductRegistry();
        return 0;
    }

    /// <summary>
    /// Returns true only when tapinstall exits 0 and the tap0901 driver service then appears within
    /// 20 seconds, polled every 500 ms (about 40 checks); a missing tapinstall.exe or INF returns
    /// false without running anything.
    /// </summary>
    private static bool InstallTapDriver(string appDirectory)
    {
        var tapDirectory = Path.Combine(appDirectory, "TAP");
        var tapInstaller = Path.Combine(tapDirectory, "tapinstall.exe");
        var infPath = Path.Combine(tapDirectory, "OemVista.inf");

        if (!File.Exists(tapInstaller))
        {
            Log("tapinstall.exe not found: " + tapInstaller);
            return false;
        }

        if (!File.Exists(infPath))
        {
            Log("OemVista.inf not found: " + infPath);
            return false;
        }

        // The TAP folder is the working directory because the INF is passed by bare file name.
        var result = RunProcess(tapInstaller, tapDirectory, "install", "OemVista.inf", "tap0901");
        Log("tapinstall install exit=" + result.ExitCode + Environment.NewLine + result.Output.Trim());
        if (result.ExitCode != 0)
        {
            return false;
        }

        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(20);
        while (DateTime.UtcNow < deadline)
        {
            if (DriverServiceExists("tap0901"))
            {
                return true;
            }

            System.Threading.Thread.Sleep(500);
        }

        Log("tapinstall exited successfully, but tap0901 service was not found.");
        return false;
    }

    /// <summary>
    /// Best effort: a missing tapinstall.exe is skipped silently and the remove exit code is only
    /// logged.
    /// </summary>
    private static void RemoveTapDriver(string appDirectory)
    {
        var tapDirectory = Path.Combine(appDirectory, "TAP");
        var tapInstaller = Path.Combine(tapDirectory, "tapinstall.exe");
        if (!File.Exists(tapInstaller))
        {
            return;
        }

        var result = RunProcess(tapInstaller, tapDirectory, "remove", "tap0901");
        Log("tapinstall remove exit=" + result.ExitCode + Environment.NewLine + result.Output.Trim());
    }

    /// <summary>
    /// Uses the 64-bit registry view so a 32-bit build of this helper still writes the native key
    /// rather than the redirected one; CreateSubKey opens an existing key, so both values are
    /// simply overwritten.
    /// </summary>
    private static void WriteNativeProductRegistry(string appDirectory)
    {
        using (var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(
            Microsoft.Win32.RegistryHive.LocalMachine,
            Microsoft.Win32.RegistryView.Registry64))
        using (var key = hklm.CreateSubKey(@"Software\Portable Ltd\Flow VPN"))
        {
            if (key == null)
            {
                return;
            }

            key.SetValue("Path", EnsureTrailingSlash(appDirectory), Microsoft.Win32.RegistryValueKind.String);
            key.SetValue("Version", "3.2.8", Microsoft.Win32.RegistryValueKind.String);
        }
    }

    private static void DeleteNativeProductRegistry()
    {
        using (var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(
            Microsoft.Win32.RegistryHive.LocalMachine,
            Microsoft.Win32.RegistryView.Registry64))
        {
            // The false argument makes an absent key a no-op instead of an exception.
            hklm.DeleteSubKeyTree(@"Software\Portable Ltd\Flow VPN", false);
        }
    }

    /// <summary>
    /// Writes both the 32-bit and 64-bit views because a reader of either bitness sees only its own
    /// view of HKLM\Software.
    /// </summary>
    private static void WriteTunSafeAllUsers()
    {
        WriteTunSafeAllUsers(Microsoft.Win32.RegistryView.Registry32);
        WriteTunSafeAllUsers(Microsoft.Win32.RegistryView.Registry64);
    }

    private static void WriteTunSafeAllUsers(Microsoft.Win32.RegistryView view)
    {
        using (var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(
            Microsoft.Win32.RegistryHive.LocalMachine,
            view))
        using (var key = hklm.CreateSubKey(@"Software\TunSafe"))
        {
            // A null key for one view is logged and skipped; the other view is still written.
            if (key == null)
            {
                Log("Unable to open HKLM\\Software\\TunSafe for " + view + ".");
                return;
            }

            // AllowAllUsers is written as DWORD 1, and DeleteValue with false ignores an
            // AllowedUsername that is already absent.
            key.SetValue("AllowAllUsers", 1, Microsoft.Win32.RegistryValueKind.DWord);
            key.DeleteValue("AllowedUsername", false);
            Log("Set TunSafe AllowAllUsers=1 and removed AllowedUsername for " + view + ".");
        }
    }

    /// <summary>
    /// Both shortcuts point at the same main executable with its icon and working directory; one
    /// goes to the common Start menu Programs folder and one to the common desktop.
    /// </summary>
    private static void CreateShortcuts(string appDirectory)
    {
        var target = Path.Combine(appDirectory, "FlowVPN.exe");
        var icon = Path.Combine(appDirectory, "Logo-square.ico");
        CreateShortcut(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "FlowVPN.lnk"),
            target,
            appDirectory,
            icon);
        CreateShortcut(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "FlowVPN.lnk"),
            target,
            appDirectory,
            icon);
    }

    /// <summary>
    /// Removes only the two .lnk files CreateShortcuts writes; missing ones are skipped.
    /// </summary>
    private static void DeleteShortcuts()
    {
        DeleteFileIfExists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "FlowVPN.lnk"));
        DeleteFileIfExists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "FlowVPN.lnk"));
    }

    private static void CreateShortcut(string shortcutPath, string targetPath, string workingDirectory, string iconPath)
    {
        var directory = Path.GetDirectoryName(shortcutPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The Windows Script Host shell COM object is used through late binding with dynamic, so
        // no interop assembly is needed; if its ProgID is not registered the exception makes Main
        // return 1.
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType == null)
        {
            throw new InvalidOperationException("WScript.Shell is not available.");
        }

        dynamic shell = Activator.CreateInstance(shellType);
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = targetPath;
        shortcut.WorkingDirectory = workingDirectory;
        // The ",0" suffix selects the first icon in the .ico file.
        shortcut.IconLocation = iconPath + ",0";
        shortcut.Save();
    }

    private static void DeleteFileIfExists(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Appends the platform separator at most once: C:\App becomes C:\App\, C:\App\ is returned
    /// unchanged, and null or blank input comes back as is.
    /// </summary>
    private static string EnsureTrailingSlash(string path)
    {
        if (string.IsNullOrWhiteSpace(path) ||
            path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
        {
            return path;
        }

        return path + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// Grants Modify on the Config folder under the helper subfolder to LocalSystem, and on two
    /// .pbk files at the app root to Everyone; each target that does not exist is skipped.
    /// </summary>
    private static void ApplyInstallPermissions(string appDirectory)
    {
        if (string.IsNullOrWhiteSpace(appDirectory) || !Directory.Exists(appDirectory))
        {
            return;
        }

        // SIDs come from well-known types rather than account names, so lookup does not depend on
        // localized group names.
        var everyone = new System.Security.Principal.SecurityIdentifier(
            System.Security.Principal.WellKnownSidType.WorldSid,
            null);
        var localSystem = new System.Security.Principal.SecurityIdentifier(
            System.Security.Principal.WellKnownSidType.LocalSystemSid,
            null);
        GrantDirectoryModify(Path.Combine(appDirectory, "FlowTCP", "Config"), localSystem);
        GrantFileModify(Path.Combine(appDirectory, "FlowVPNIPSec.pbk"), everyone);
        GrantFileModify(Path.Combine(appDirectory, "FlowVPNpptp.pbk"), everyone);
    }

    private static void GrantDirectoryModify(string path, System.Security.Principal.IdentityReference identity)
    {
        if (!Directory.Exists(path))
        {
            return;
        }

        // AddAccessRule adds to the existing DACL instead of replacing it, and the
        // ContainerInherit and ObjectInherit flags carry the grant to files and subfolders,
        // including ones created later.
        var security = Directory.GetAccessControl(path);
        security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
            identity,
            System.Security.AccessControl.FileSystemRights.Modify,
            System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
            System.Security.AccessControl.PropagationFlags.None,
            System.Security.AccessControl.AccessControlType.Allow));
        Directory.SetAccessControl(path, security);
    }

    private static void GrantFileModify(string path, System.Security.Principal.IdentityReference identity)
    {
        if (!File.Exists(path))
        {
            return;
        }

        // File rules take no inheritance flags because a file has no children.
        var security = File.GetAccessControl(path);
        security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
            identity,
            System.Security.AccessControl.FileSystemRights.Modify,
            System.Security.AccessControl.AccessControlType.Allow));
        File.SetAccessControl(path, security);
    }

    private static void StartServiceIfNeeded()
    {
        using (var service = new ServiceController(ServiceName))
        {
            service.Refresh();
            if (service.Status == ServiceControllerStatus.Running)
            {
                return;
            }

            RunScAllowingAlreadyRunning("start", ServiceName);
            WaitForStatus(service, ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
        }
    }

    /// <summary>
    /// Returns at once if the service is already stopped; otherwise sends sc stop, tolerating a
    /// missing service, and waits up to 15 seconds, with WaitForStatus throwing on timeout.
    /// </summary>
    private static void StopServiceIfNeeded()
    {
        using (var service = new ServiceController(ServiceName))
        {
            service.Refresh();
            if (service.Status == ServiceControllerStatus.Stopped)
            {
                return;
            }

            RunScAllowingMissing("stop", ServiceName);
            WaitForStatus(service, ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
        }
    }

    /// <summary>
    /// Polls every 500 ms until the deadline and checks once more afterwards, so a change that
    /// lands during the last sleep still counts; only then does it throw.
    /// </summary>
    private static void WaitForStatus(ServiceController service, ServiceControllerStatus desiredStatus, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            service.Refresh();
            if (service.Status == desiredStatus)
            {
                return;
            }

            System.Threading.Thread.Sleep(500);
        }

        service.Refresh();
        if (service.Status != desiredStatus)
        {
            throw new InvalidOperationException("Service did not reach status " + desiredStatus + ".");
        }
    }

    /// <summary>
    /// Returns silently on timeout; callers carry on either way.
    /// </summary>
    private static void WaitForServiceDeleted(string name, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (!ServiceExists(name))
            {
                return;
            }

            System.Threading.Thread.Sleep(500);
        }
    }

    /// <summary>
    /// GetServices lists only Win32 services, not drivers, which is why the TAP check uses
    /// DriverServiceExists.
    /// </summary>
    private static bool ServiceExists(string name)
    {
        foreach (var service in ServiceController.GetServices())
        {
            if (string.Equals(service.ServiceName, name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Checks device-driver services first, then falls back to the name's key under
    /// SYSTEM\CurrentControlSet\Services in the 64-bit view; either source finding it counts as
    /// present.
    /// </summary>
    private static bool DriverServiceExists(string name)
    {
        foreach (var device in ServiceController.GetDevices())
        {
            if (string.Equals(device.ServiceName, name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        using (var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(
            Microsoft.Win32.RegistryHive.LocalMachine,
            Microsoft.Win32.RegistryView.Registry64))
        using (var key = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name))
        {
            return key != null;
        }
    }

    private static void ConfigureFlowVpnService()
    {
        // The first call sets automatic start under LocalSystem; the second passes depend= / to
        // clear the dependency list, and the DependOnService and DependOnGroup values are then
        // also deleted directly from the service key.
        RunScAllowingMissing("config", ServiceName, "start=", "auto", "obj=", "LocalSystem");
        RunScAllowingMissing("config", ServiceName, "depend=", "/");
        using (var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(
            Microsoft.Win32.RegistryHive.LocalMachine,
            Microsoft.Win32.RegistryView.Registry64))
        using (var key = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\FlowVPNService", true))
        {
            // An absent key returns here and so also skips the access grant and the configuration
            // log.
            if (key == null)
            {
                return;
            }

            key.DeleteValue("DependOnService", false);
            key.DeleteValue("DependOnGroup", false);
        }

        GrantAuthenticatedUsersServiceControl();
        LogServiceConfiguration();
        Log("Configured FlowVPNService start=auto LocalSystem with no service dependencies.");
    }

    private static void LogServiceConfiguration()
    {
        // The sc qc output is only logged; a non-zero exit is not treated as a failure.
        var result = RunProcess("sc.exe", null, "qc", ServiceName);
        Log("Service configuration for FlowVPNService exit=" + result.ExitCode + Environment.NewLine + result.Output.Trim());
    }

    /// <summary>
    /// Grants Authenticated Users the right to query, start, and stop the
    /// service so the non-elevated FlowVPN.exe can start it without firing
    /// a UAC prompt. Adds an ACE to the service object's DACL for SDDL alias
    /// <c>AU</c>; preserves the existing ACEs.
    /// </summary>
    private static void GrantAuthenticatedUsersServiceControl()
    {
        try
        {
            // sdshow prints the descriptor as SDDL; the output is trimmed because RunProcess
            // appends a newline and the stderr text.
            var show = RunProcess("sc.exe", null, "sdshow", ServiceName);
            if (show.ExitCode != 0)
            {
                Log("Could not read service security descriptor for FlowVPNService: " + show.Output.Trim());
                return;
            }
            var sd = show.Output.Trim();
            const string ace = "(A;;CCLCSWRPWPDTLOCRRC;;;AU)";
            // Finding the ACE already present leaves the descriptor alone, so repeated installs do
            // not add duplicates.
            if (sd.IndexOf(ace, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return;
            }
            // In SDDL the S: (SACL) part follows D:, so inserting before S: places the ACE at the
            // end of the DACL, e.g. D:(A;;...;;;SY)S:(...) becomes
            // D:(A;;...;;;SY)(A;;...;;;AU)S:(...); with no S: the ACE goes at the end of the
            // string.
            var idx = sd.IndexOf("S:", StringComparison.Ordinal);
            var newSd = idx >= 0 ? sd.Substring(0, idx) + ace + sd.Substring(idx) : sd + ace;
            var set = RunProcess("sc.exe", null, "sdset", ServiceName, newSd);
            if (set.ExitCode != 0)
            {
                Log("Could not set service security descriptor for FlowVPNService: " + set.Output.Trim());
                return;
            }
            Log("Granted Authenticated Users query/start/stop control for FlowVPNService.");
        }
        catch (Exception ex)
        {
            // Any exception, including a failure to start sc.exe, is logged and swallowed, so the
            // install still completes without the grant.
            Log("Could not update service security descriptor for FlowVPNService: " + ex.Message);
        }
    }

    private static void RunScAllowingAlreadyRunning(params string[] args)
    {
        var result = RunProcess("sc.exe", args);
        if (result.ExitCode == 0)
        {
            return;
        }

        if (result.Output.IndexOf("1056", StringComparison.OrdinalIgnoreCase) >= 0 ||
            result.Output.IndexOf("already running", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return;
        }

        throw new InvalidOperationException(result.Output.Trim());
    }

    /// <summary>
    /// A non-zero sc.exe exit still counts as success when the combined output contains 1060 or
    /// "does not exist" in any case; any other failure throws with the trimmed output, which Main
    /// prints. This lets stop, delete and config run against a service that is absent.
    /// </summary>
    private static void RunScAllowingMissing(params string[] args)
    {
        var result = RunProcess("sc.exe", args);
        if (result.ExitCode == 0)
        {
            return;
        }

        if (result.Output.IndexOf("1060", StringComparison.OrdinalIgnoreCase) >= 0 ||
            result.Output.IndexOf("does not exist", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return;
        }

        throw new InvalidOperationException(result.Output.Trim());
    }

    private static void RunScOrThrow(params string[] args)
    {
        var result = RunProcess("sc.exe", args);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException(result.Output.Trim());
        }
    }

    /// <summary>
    /// Runs the helper once per listed flag from its own folder and stops as soon as the service
    /// appears; each exit code is only logged, and InstallService checks ServiceExists again
    /// afterwards.
    /// </summary>
    private static void TryInstallFlowTcpService(string flowTcpPath)
    {
        foreach (var arg in new[] { "--install-service" })
        {
            var result = RunProcess(flowTcpPath, Path.GetDirectoryName(flowTcpPath), arg);
            Log("Ran " + flowTcpPath + " " + arg + " exit=" + result.ExitCode + Environment.NewLine + result.Output.Trim());
            if (ServiceExists(ServiceName))
            {
                return;
            }
        }
    }

    /// <summary>
    /// Leaves the working directory unset, so the child inherits this process's current directory.
    /// </summary>
    private static ProcessResult RunProcess(string fileName, params string[] args)
    {
        return RunProcess(fileName, null, args);
    }

    /// <summary>
    /// Builds the command line with JoinArguments, hides the console window and captures both
    /// streams; stdout and stderr are joined with a newline into Output, which callers search for
    /// error text.
    /// </summary>
    private static ProcessResult RunProcess(string fileName, string workingDirectory, params string[] args)
    {
        Log("Running: " + fileName + " " + JoinArguments(args));
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = JoinArguments(args),
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        if (!string.IsNullOrWhiteSpace(workingDirectory))
        {
            startInfo.WorkingDirectory = workingDirectory;
        }

        using (var process = Process.Start(startInfo))
        {
            if (process == null)
            {
                throw new InvalidOperationException("Failed to start " + fileName);
            }

            // Both streams are read to the end before WaitForExit, so ExitCode is read only once
            // the child has exited.
            var output = process.StandardOutput.ReadToEnd();
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            var combined = output + Environment.NewLine + error;
            Log("Exit " + process.ExitCode + ": " + combined.Trim());
            return new ProcessResult(process.ExitCode, combined);
        }
    }

    /// <summary>
    /// Appends one local-time line with millisecond precision and creates the folder on demand;
    /// every exception is swallowed so logging can never abort an install step.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FlowVPN");
            Directory.CreateDirectory(dir);
            File.AppendAllText(
                Path.Combine(dir, "InstallerHelper.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Wraps an argument in quotes only when it contains a space or a double quote, escaping inner
    /// quotes as \"; null becomes an empty string that is left unquoted. E.g. {"sdset", "a b"}
    /// gives sdset "a b".
    /// </summary>
    private static string JoinArguments(string[] args)
    {
        var parts = new string[args.Length];
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i] ?? string.Empty;
            if (arg.IndexOf(' ') >= 0 || arg.IndexOf('"') >= 0)
            {
                arg = "\"" + arg.Replace("\"", "\\\"") + "\"";
            }

            parts[i] = arg;
        }

        return string.Join(" ", parts);
    }

    /// <summary>
    /// Immutable pair of exit code and combined output; a null output is stored as empty, so
    /// IndexOf and Trim on it never throw.
    /// </summary>
    private sealed class ProcessResult
    {
        public ProcessResult(int exitCode, string output)
        {
            ExitCode = exitCode;
            Output = output ?? string.Empty;
        }

        public int ExitCode { get; }
        public string Output { get; }
    }
}
