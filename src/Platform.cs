/*
 * Reports host facts: the operating system family, whether the Mono runtime is loaded, and a
 * machine identifier; it also starts external processes. GetPlatform caches its answer in a static
 * field and, on Unix-like hosts, uses a command run through RunCommand to tell macOS and Linux
 * apart. ComputeMachineId hashes a registry value or management data on non-Mono hosts, and on
 * Mono reads a per-platform source chosen by GetPlatform. RunProcess returns an error message on
 * failure and null on success; under Mono it launches the target through a runtime executable
 * found relative to the core library.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics;
using Microsoft.Win32;

internal static class Platform
{
    /// <summary>
    /// Starts as Unknown, the enum's default, so the first GetPlatform call detects the platform
    /// and later calls return this cached value.
    /// </summary>
    private static PlatformKind platformKind;

    /// <summary>
    /// Imported from the C library; ComputeMachineId calls it only as a Linux fallback.
    /// </summary>
    [DllImport("libc", EntryPoint = "gethostid")]
    internal static extern int GetHostId();

    internal static PlatformKind GetPlatform()
    {
        if (platformKind != PlatformKind.Unknown)
        {
            return Platform.platformKind;
        }
        PlatformID platform = Environment.OSVersion.Platform;
        // Every PlatformID below Unix is a Windows-family value, such as Win32NT.
        if (platform < PlatformID.Unix)
        {
            Platform.platformKind = PlatformKind.Windows;
        }
        else
        {
            // Output that matches neither known value, or no output at all, counts as generic Unix.
            string value = (Platform.RunCommand(ResourceStrings.GetString(-1181018106), string.Empty) ?? string.Empty).Trim();
            if (value == ResourceStrings.GetString(-1181018102))
            {
                Platform.platformKind = PlatformKind.MacOS;
            }
            else if (value == ResourceStrings.GetString(-1181017857))
            {
                Platform.platformKind = PlatformKind.Linux;
            }
            else
            {
                Platform.platformKind = PlatformKind.Unix;
            }
        }
        return Platform.platformKind;
    }

    internal static bool IsMono()
    {
        // Decides by whether a type named by a resource string can be loaded.
        return Type.GetType(ResourceStrings.GetString(-1181016947)) != null;
    }

    internal static string RunProcess(string processPath, string processArgs, bool runElevated,
        bool waitForExit)
    {
        string result;
        using (Process process = new Process())
        {
            // The verb is set only on Windows with major version 6 or later; elsewhere runElevated
            // has no effect.
            if (runElevated && Environment.OSVersion.Platform < PlatformID.Unix &&
                Environment.OSVersion.Version.Major >= 6)
            {
                process.StartInfo.Verb = ResourceStrings.GetString(-1181017885);
            }
            if (!Platform.IsMono())
            {
                process.StartInfo.FileName = processPath;
                process.StartInfo.Arguments = processArgs;
                process.StartInfo.UseShellExecute = true;
            }
            else
            {
                // The runtime executable is found from the core library's file location, so an
                // empty location ends the call with an error message.
                if (string.IsNullOrEmpty(typeof(int).Assembly.Location))
                {
                    result = ResourceStrings.GetString(-1181017897);
                    return result;
                }

                // Goes four directory levels up from the library file, so /a/b/c/d/lib.dll gives
                // /a.
                string runtimeRoot = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(typeof(int).Assembly.Location))));
                if (string.IsNullOrEmpty(runtimeRoot))
                {
                    result = ResourceStrings.GetString(-1181017927);
                    return result;
                }

                string binDirectory = Path.Combine(runtimeRoot, ResourceStrings.GetString(-1181017980));
                string runtimeExecutable = Path.Combine(binDirectory, ResourceStrings.GetString(-1181017970));

                // Returns a message naming the expected path when neither executable name exists
                // in the bin folder.
                if (!File.Exists(runtimeExecutable) && !File.Exists(Path.Combine(binDirectory, ResourceStrings.GetString(-1181017743))))
                {
                    result = ResourceStrings.GetString(-1181017748) + runtimeExecutable;
                    return result;
                }
                
                process.StartInfo.FileName = runtimeExecutable;
                // The target program becomes the runtime's first argument, followed by the
                // original arguments.
                process.StartInfo.Arguments = processPath + ResourceStrings.GetString(-1181017773) + processArgs;
                // Must be false for the environment changes below to reach the child process.
                process.StartInfo.UseShellExecute = false;
                // macOS uses a different library search variable, so GetPlatform picks which one
                // to extend.
                string libraryPathVariable = Platform.GetPlatform() == PlatformKind.MacOS
                    ? ResourceStrings.GetString(-1181017807)
                    : ResourceStrings.GetString(-1181017765);
                string libraryDirectory = Path.Combine(runtimeRoot, ResourceStrings.GetString(-1181017815));
                // An existing value gets the runtime library folder appended unless it already
                // contains it; otherwise the variable is created with that folder alone.
                if (process.StartInfo.EnvironmentVariables.ContainsKey(libraryPathVariable))
                {
                    if (!process.StartInfo.EnvironmentVariables[libraryPathVariable].Contains(libraryDirectory))
                    {
                        process.StartInfo.EnvironmentVariables[libraryPathVariable] = process.StartInfo.EnvironmentVariables[libraryPathVariable] +
                                                                        ResourceStrings.GetString(-1181017837) +
                                                                        libraryDirectory;
                    }
                }
                else
                {
                    process.StartInfo.EnvironmentVariables.Add(libraryPathVariable, libraryDirectory);
                }
            }
            process.StartInfo.CreateNoWindow = true;
            try
            {
                // Start failures, whether a false return or an exception, become messages instead
                // of propagating.
                if (!process.Start())
                {
                    result = ResourceStrings.GetString(-1181017829);
                    return result;
                }
            }
            catch (Exception ex)
            {
                result = ResourceStrings.GetString(-1181017607) + process.StartInfo.FileName + ResourceStrings.GetString(-1181017657) +
                         ex.Message;
                return result;
            }
            // Without waiting, success is reported as soon as the process starts and its exit code
            // is never checked.
            if (!waitForExit)
            {
                result = null;
                return result;
            }
            try
            {
                process.WaitForExit();
            }
            catch (Exception ex)
            {
                result = ResourceStrings.GetString(-1181017668) + process.StartInfo.FileName + ResourceStrings.GetString(-1181017657) +
                         ex.Message;
                return result;
            }
            // A nonzero exit code appears in the returned message; callers see failure only as a
            // non-null result.
            if (process.ExitCode != 0)
            {
                result = ResourceStrings.GetString(-1181017728) + process.ExitCode;
                return result;
            }
            result = null;
        }
        return result;
    }

    public static string ReadMachineGuid()
    {
        // Opens the 64-bit registry view so the same key is read whatever the process's bitness;
        // returns null when the key is absent.
        using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (RegistryKey registryKey = baseKey.OpenSubKey(ResourceStrings.GetString(-1181017502)))
        {
            return (string)((registryKey != null) ? registryKey.GetValue(ResourceStrings.GetString(-1181017539)) : null);
        }
    }

    public static string ComputeMachineId()
    {
        // The input is the registry value or, when it is missing, BIOS serial, primary identifier
        // and network address joined, and the HMAC is keyed with the primary identifier.
        if (!Platform.IsMono())
        {
            string windowsMachineGuid = Platform.ReadMachineGuid();
            if (windowsMachineGuid == null)
            {
                windowsMachineGuid = Platform.GetBiosSerial() + Platform.GetPrimaryIdentifier() +
                                     Platform.GetNetworkAddress();
            }
            using (HMACSHA1 hmac = new HMACSHA1
            {
                Key = Encoding.ASCII.GetBytes(Platform.GetPrimaryIdentifier())
            })
            {
                hmac.ComputeHash(Encoding.ASCII.GetBytes(windowsMachineGuid));
                StringBuilder builder = new StringBuilder();
                // Each of the 20 SHA-1 bytes is formatted with a resource format string and
                // appended in order.
                foreach (byte hashByte in hmac.Hash)
                {
                    builder.Append(hashByte.ToString(ResourceStrings.GetString(-1181017555)));
                }
                return builder.ToString();
            }
        }
        // Mono hosts return the raw platform value without hashing it, or null when it cannot be
        // read.
        switch (Platform.GetPlatform())
        {
            case PlatformKind.MacOS:
                {
                    string text = Platform.RunCommand(ResourceStrings.GetString(-1181017578), ResourceStrings.GetString(-1181017574));
                    if (text == null)
                    {
                        return null;
                    }
                    // Finds a marker in the command output, moves 20 characters past the marker's
                    // start, and takes the text up to the next double quote; a missing marker or
                    // an empty value gives null.
                    int num = text.IndexOf(ResourceStrings.GetString(-1181017369), StringComparison.Ordinal);
                    if (num < 0)
                    {
                        return null;
                    }
                    num += 20;
                    int num2 = text.IndexOf('"', num);
                    if (num2 <= num)
                    {
                        return null;
                    }
                    return text.Substring(num, num2 - num).Replace(ResourceStrings.GetString(-1181017382), string.Empty);
                }
            case PlatformKind.Linux:
                {
                    string text2 = null;
                    // The file's trimmed text is preferred; an absent or empty file falls back to
                    // the host id.
                    if (File.Exists(ResourceStrings.GetString(-1181017406)))
                    {
                        text2 = File.ReadAllText(ResourceStrings.GetString(-1181017406)).Trim();
                    }
                    if (string.IsNullOrEmpty(text2))
                    {
                        // Widening to long before Math.Abs means int.MinValue gives 2147483648
                        // instead of overflowing; a zero host id gives no identifier.
                        long num2 = Math.Abs((long)Platform.GetHostId());
                        text2 = ((num2 != 0L) ? num2.ToString() : null);
                    }
                    return text2;
                }
            default:
                return null;
        }
    }

    internal static string GetBiosSerial()
    {
        string text = string.Empty;
        try
        {
            using (ManagementClass managementClass = new ManagementClass(ResourceStrings.GetString(-1181017439)))
            using (ManagementObjectCollection instances = managementClass.GetInstances())
            {
                foreach (ManagementObject managementObject in instances)
                {
                    // Only the first instance is read; the loop breaks right after it.
                    if (text == string.Empty)
                    {
                        text = managementObject.Properties[ResourceStrings.GetString(-1181017441)].Value.ToString();
                        break;
                    }
                }
            }
        }
        catch (Exception)
        {
            // Any failure, such as a null property value or an unavailable management class,
            // returns this fallback string instead of throwing.
            text = ResourceStrings.GetString(-1181017463);
        }
        return text;
    }

    internal static string GetPrimaryIdentifier()
    {
        string result;
        try
        {
            using (ManagementClass managementClass = new ManagementClass(ResourceStrings.GetString(-1181017218)))
            using (ManagementObjectCollection instances = managementClass.GetInstances())
            {
                // Reads only the first instance; when there is none, Current throws and the catch
                // returns the fallback.
                ManagementObjectCollection.ManagementObjectEnumerator enumerator = instances.GetEnumerator();
                enumerator.MoveNext();
                string text = ((ManagementObject)enumerator.Current).Properties[ResourceStrings.GetString(-1181017260)].Value.ToString();
                result = text;
            }
        }
        catch (Exception)
        {
            result = ResourceStrings.GetString(-1181017273);
        }
        return result;
    }

    internal static string GetNetworkAddress()
    {
        string result;
        try
        {
            using (ManagementClass managementClass = new ManagementClass(ResourceStrings.GetString(-1181017291)))
            using (ManagementObjectCollection instances = managementClass.GetInstances())
            {
                string text = string.Empty;

                foreach (ManagementObject managementObject in instances)
                {
                    try
                    {
                        // Skips objects whose property is absent or not equal to 29; an error on
                        // one object is swallowed by the inner catch and the loop moves to the
                        // next.
                        if (managementObject[ResourceStrings.GetString(-1181017297)] == null ||
                            (ushort)managementObject[ResourceStrings.GetString(-1181017297)] != 29)
                        {
                            continue;
                        }
                        if (string.IsNullOrEmpty(managementObject[ResourceStrings.GetString(-1181017260)]
                            .ToString().Trim()))
                        {
                            continue;
                        }
                        Console.WriteLine(ResourceStrings.GetString(-1181017313) +
                                          (string)managementObject[ResourceStrings.GetString(-1181017260)]);

                        text = (string)managementObject[ResourceStrings.GetString(-1181017260)];

                        // The first qualifying object wins; when none qualifies, the result is an
                        // empty string, not the fallback.
                        result = text;
                        return result;
                    }
                    catch
                    {
                    }
                }
                result = text;
            }
        }
        catch (Exception)
        {
            result = ResourceStrings.GetString(-1181017104);
        }
        return result;
    }

    internal static string RunCommand(string processPath, string processArgs)
    {
        int exitCode;
        return Platform.RunCommandWithExitCode(processPath, processArgs, out exitCode);
    }

    internal static string RunCommandWithExitCode(string processPath, string processArgs, out int exitCode)
    {
        ProcessStartInfo processStartInfo = new ProcessStartInfo(processPath, processArgs);
        processStartInfo.CreateNoWindow = true;
        processStartInfo.RedirectStandardError = true;
        processStartInfo.RedirectStandardOutput = true;
        processStartInfo.UseShellExecute = false;
        // Stays int.MinValue when the process cannot start or times out, which marks that no exit
        // code was read.
        exitCode = int.MinValue;
        using (Process process = Process.Start(processStartInfo))
        {
            if (process == null)
            {
                return null;
            }
            // Waits at most 3000 ms; a process still running after that yields null.
            if (!process.WaitForExit(3000))
            {
                return null;
            }
            exitCode = process.ExitCode;
            // Any text on standard error discards standard output and yields null, even when the
            // exit code is zero.
            if (process.StandardError.ReadToEnd().Length <= 0)
            {
                return process.StandardOutput.ReadToEnd();
            }
            return null;
        }
    }
    internal static string ExtractTagAttribute(string xml, string valueName)
    {
        string result;
        try
        {
            // The token wraps valueName in resource-defined text; the value starts one character
            // after the token ends.
            string token = ResourceStrings.GetString(-1181017120) + valueName + ResourceStrings.GetString(-1181017112);
            int start = xml.IndexOf(token, StringComparison.Ordinal);
            if (start < 0)
            {
                result = null;
            }
            else
            {
                start += token.Length + 1;
                // The character right after the token picks the form: '<' means the value runs to
                // the next '>' and is trimmed of spaces and quotes; otherwise it runs to the next
                // double quote.
                if (xml[start - 1] == '<')
                {
                    int end = xml.IndexOf('>', start);
                    if (end <= start)
                    {
                        result = null;
                    }
                    else
                    {
                        result = xml.Substring(start, end - start).Trim().Trim('"');
                    }
                }
                else
                {
                    int end = xml.IndexOf('"', start);
                    result = ((end > start) ? xml.Substring(start, end - start) : null);
                }
            }
        }
        catch
        {
            // Any exception yields null; for example, a token at the very end of the text makes
            // the index above run past the end.
            result = null;
        }
        return result;
    }

    internal enum PlatformKind
    {
        /// <summary>
        /// Must stay the first member so the static field's default value means not yet detected.
        /// </summary>
        Unknown,
        Unix,
        Windows,
        MacOS,
        Linux
    }
}
