/*
 * Installs or uninstalls a Windows service and its registry settings by running helper executables
 * from a program folder passed on the command line. In install mode it removes any existing
 * service, installs it again, grants service access rights, then rewrites the registry settings
 * key. In uninstall mode it removes the service and deletes the settings key. Each helper runs
 * with redirected output, a one-second wait and a kill on timeout. Failures of the install step or
 * the registry write set the process exit code to 1, and later steps still run.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace OpenVPNInstallation
{
    class Program
    {
        static void Main(string[] args)
        {
            // The whole command line must be one comma-separated argument: mode, program folder,
            // config folder. For example "-install,C:\App,C:\Data" gives param[1] "C:\App" and
            // param[2] "C:\Data". With no argument, args[0] throws before any work starts, and a
            // mode other than the two checked here does nothing.
            var param = args[0].Split(',');

            // Install runs four steps in a fixed order: remove the old service, install it, grant
            // access rights, then rewrite the registry settings. Each step has its own try, so a
            // failure in one does not stop the ones after it.
            if (param[0] == "-install")
            {
                try
                {

                    // Removing first unregisters any service left from an earlier install before
                    // the next block registers it again. This block's catch is empty, so a missing
                    // executable or a failed removal is ignored.
                    int exitcode = -1;
                    string openVpnFolder = param[1];
                    string programPath = Path.Combine(openVpnFolder, "bin\\openvpnserv.exe");
                    string resultText = string.Empty;
                    string resultError = string.Empty;
                    using (Process process = new Process())
                    {
                        try
                        {
                            // UseShellExecute must be false for stdout and stderr redirection to
                            // be allowed. CreateNoWindow keeps the helper from opening a console.
                            process.StartInfo.UseShellExecute = false;
                            process.StartInfo.CreateNoWindow = true;
                            process.StartInfo.RedirectStandardError = true;
                            process.StartInfo.RedirectStandardOutput = true;
                            process.StartInfo.FileName = programPath;
                            process.StartInfo.Arguments = "-remove";
                            process.Start();
                            // The wait runs on its own task while both streams are drained at the
                            // same time. If nothing read the pipes, a child writing more than the
                            // pipe buffer holds would block and never exit. WaitForExit(1000)
                            // returns false if the child is still running after one second.
                            var processTask = Task.Factory.StartNew(() => process.WaitForExit(1000));

                            // ReadStream is passed as an Action<object> state delegate, with the
                            // StreamReader as state. Each reader task blocks in ReadToEnd until
                            // the child closes that stream.
                            using (var taskText = Task.Factory.StartNew(ReadStream, process.StandardOutput))
                            using (var taskError = Task.Factory.StartNew(ReadStream, process.StandardError))
                            {
                                // Result blocks this thread until the one-second wait finishes. It
                                // yields true if the child exited and false on timeout.
                                var isExit = processTask.Result;

                                if (!isExit)
                                {
                                    // Killing on timeout closes the child's pipes, which lets the
                                    // two ReadToEnd calls finish instead of hanging.
                                    process.Kill(); // terminate the process
                                }

                                // Both readers are joined before ExitCode is read or a timeout is
                                // thrown, so the disposing using blocks never cut off a read that
                                // is still running.
                                Task.WaitAll(taskText, taskError);

                                if (!isExit)
                                    throw new TimeoutException("Process wait timeout expired");

                                // ExitCode is read only on the path where the child has exited. On
                                // timeout, the throw above skips this line.
                                exitcode = process.ExitCode;

                                resultText = taskText.Result;
                                resultError = taskError.Result;
                            }

                        }
                        finally
                        {

                        }
                    }
                }

                catch (Exception exc)
                {
                }

                // The install block uses the same run-and-wait pattern as the removal above.
                // Unlike the removal, it checks the exit code and reports failures.
                try
                {

                    int exitcode = -1;
                    string openVpnFolder = param[1];
                    string programPath = Path.Combine(openVpnFolder, "bin\\openvpnserv.exe");
                    string resultText = string.Empty;
                    string resultError = string.Empty;
                    using (Process process = new Process())
                    {
                        try
                        {
                            process.StartInfo.UseShellExecute = false;
                            process.StartInfo.CreateNoWindow = true;
                            process.StartInfo.RedirectStandardError = true;
                            process.StartInfo.RedirectStandardOutput = true;
                            process.StartInfo.FileName = programPath;
                            // The install result decides the reported outcome. A nonzero exit code
                            // or a timeout ends up in the catch below.
                            process.StartInfo.Arguments = "-install";
                            process.Start();
                            var processTask = Task.Factory.StartNew(() => process.WaitForExit(1000));

                            using (var taskText = Task.Factory.StartNew(ReadStream, process.StandardOutput))
                            using (var taskError = Task.Factory.StartNew(ReadStream, process.StandardError))
                            {
                                var isExit = processTask.Result;

                                if (!isExit)
                                {
                                    process.Kill(); // terminate the process
                                }

                                Task.WaitAll(taskText, taskError);

                                if (!isExit)
                                    throw new TimeoutException("Process wait timeout expired");

                                exitcode = process.ExitCode;

                                resultText = taskText.Result;
                                resultError = taskError.Result;
                                // A nonzero code becomes an exception whose message holds the code
                                // and the captured stderr. For example, exit code 5 with stderr
                                // "denied" gives "Service install exited with code 5. denied".
                                if (exitcode != 0)
                                    throw new Exception("Service install exited with code " + exitcode + ". " + resultError);
                            }

                        }
                        finally
                        {

                        }
                    }
                }

                catch (Exception exc)
                {
                    // The message goes to stderr and the exit code is set to 1, but execution
                    // falls through. The access-rights and registry steps still run after a failed
                    // install.
                    Console.Error.WriteLine(exc.Message);
                    Environment.ExitCode = 1;
                }
                #region AssignAccessrightsToOVpnServ
                // Grants rights on the installed service to the "everyone" group by running a tool
                // from the program folder's bin directory. The tool's exit code is captured but
                // not checked, and the empty catch below ignores any failure.
                try
                {
                    int exitcode = -1;
                    string openVpnFolder = param[1];
                    string programPath = Path.Combine(openVpnFolder, "bin\\subinacl.exe");
                    string resultText = string.Empty;
                    string resultError = string.Empty;
                    // The service name here must match the name under which the install step
                    // registered the service, or the grant targets a different or missing service.
                    string arguments = "/SERVICE \"OpenVPNService\" /GRANT=everyone=RTO";
                    // The argument line and a progress message are echoed to stdout between
                    // separator lines before the tool runs.
                    Console.WriteLine("-----------------");
                    Console.WriteLine(arguments);
                    Console.WriteLine("-----------------");
                    Console.WriteLine("Assigning Access Rights for OpenVPN Service to User:everyone ");
                    using (Process process = new Process())
                    {
                        try
                        {
                            process.StartInfo.UseShellExecute = false;
                            process.StartInfo.CreateNoWindow = true;
                            process.StartInfo.RedirectStandardError = true;
                            process.StartInfo.RedirectStandardOutput = true;
                            process.StartInfo.FileName = programPath;
                            process.StartInfo.Arguments = arguments;
                            process.Start();
                            var processTask = Task.Factory.StartNew(() => process.WaitForExit(1000));

                            using (var taskText = Task.Factory.StartNew(ReadStream, process.StandardOutput))
                            using (var taskError = Task.Factory.StartNew(ReadStream, process.StandardError))
                            {
                                var isExit = processTask.Result;

                                if (!isExit)
                                {
                                    process.Kill(); // terminate the process
                                }

                                Task.WaitAll(taskText, taskError);

                                if (!isExit)
                                    throw new TimeoutException("Process wait timeout expired");

                                exitcode = process.ExitCode;

                                resultText = taskText.Result;
                                resultError = taskError.Result;
                            }

                        }
                        finally
                        {

                        }
                    }
                }

                catch (Exception exc)
                {
                }

                #endregion

                // The 64-bit branch clears both the native SOFTWARE key and the Wow6432Node copy,
                // then writes the settings under Wow6432Node. The 32-bit branch clears and writes
                // only under SOFTWARE.
                if (Environment.Is64BitOperatingSystem)
                {

                    try
                    {
                        try
                        {
                            // Opened writable so its presence can be tested. Only a non-null
                            // result triggers the delete through the parent key.
                            var oldKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\OpenVPN", true);

                            if (oldKey != null)
                            {
                                var softwareKey = Registry.LocalMachine.OpenSubKey("SOFTWARE", true);
                                // DeleteSubKeyTree removes the key with all its values and
                                // subkeys. The key created later therefore starts empty, with no
                                // values left from a previous install.
                                softwareKey.DeleteSubKeyTree("OpenVPN");
                                softwareKey.Close();
                            }
                            else
                            {

                            }
                            oldKey.Close();


                        }
                        catch
                        {
                        }

                        try
                        {
                            // The same delete-if-present sequence is repeated for the Wow6432Node
                            // copy, inside its own try so that a failure in the first delete does
                            // not skip this one.
                            var oldWow6432NodeKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\OpenVPN", true);
                            if (oldWow6432NodeKey != null)
                            {
                                var wow6432NodeKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node", true);
                                wow6432NodeKey.DeleteSubKeyTree("OpenVPN");
                                wow6432NodeKey.Close();
                            }
                            oldWow6432NodeKey.Close();
                        }
                        catch
                        {
                        }

                        // The paths are built from the command-line folders. With program folder
                        // "C:\App" and config folder "C:\Data", config_dir is "C:\Data\ovpn",
                        // log_dir is "C:\Data\log" and exe_path is "C:\App\bin\openvpn.exe". A
                        // missing third argument makes param[2] throw, and the catch below reports
                        // it with exit code 1.
                        string configFolder = param[2];
                        string openVpnFolder = param[1];
                        string configDir = Path.Combine(configFolder, "ovpn");
                        string exePath = Path.Combine(openVpnFolder, "bin\\openvpn.exe");
                        string logDir = Path.Combine(configFolder, "log");
                        // Opening the parent writable is required for CreateSubKey to add a child.
                        // If this open fails, the write throws and the outer catch reports it.
                        var parentKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node", true);
                        // CreateSubKey creates the key, or opens it if it already exists. All
                        // values are stored as strings, including the flags "1".
                        RegistryKey openVpnKey = parentKey.CreateSubKey("OpenVPN");
                        openVpnKey.SetValue("allow_edit", "1");
                        openVpnKey.SetValue("allow_password", "1");
                        openVpnKey.SetValue("config_dir", configDir);
                        openVpnKey.SetValue("config_ext", "ovpn");
                        openVpnKey.SetValue("exe_path", exePath);
                        openVpnKey.SetValue("log_append", "1");
                        openVpnKey.SetValue("log_dir", logDir);
                        openVpnKey.SetValue("priority", "NORMAL_PRIORITY_CLASS");
                        openVpnKey.SetValue("service_only", "1");
                        // The child is closed before the parent, so every handle opened in this
                        // block is released on the success path.
                        openVpnKey.Close();
                        parentKey.Close();

                    }
                    catch (Exception exc)
                    {
                        // A failed registry write is reported the same way as a failed install:
                        // message to stderr and exit code 1.
                        Console.Error.WriteLine(exc.Message);
                        Environment.ExitCode = 1;
                    }
                }
                else
                {
                    // On a 32-bit system only SOFTWARE is cleared and rewritten. Its values are
                    // the same nine written in the 64-bit branch.
                    try
                    {
                        try
                        {
                            var oldKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\OpenVPN", true);
                            if (oldKey != null)
                            {
                                var softwareKey = Registry.LocalMachine.OpenSubKey("SOFTWARE", true);
                                softwareKey.DeleteSubKeyTree("OpenVPN");
                                softwareKey.Close();
                            }
                            oldKey.Close();

                        }
                        catch
                        {
                        }

                        string configFolder = param[2];
                        string openVpnFolder = param[1];
                        string configDir = Path.Combine(configFolder, "ovpn");
                        string exePath = Path.Combine(openVpnFolder, "bin\\openvpn.exe");
                        string logDir = Path.Combine(configFolder, "log");
                        // Here the parent is SOFTWARE itself, so the settings key sits directly
                        // under it rather than under Wow6432Node.
                        var parentKey = Registry.LocalMachine.OpenSubKey("SOFTWARE", true);
                        RegistryKey openVpnKey = parentKey.CreateSubKey("OpenVPN");
                        openVpnKey.SetValue("allow_edit", "1");
                        openVpnKey.SetValue("allow_password", "1");
                        openVpnKey.SetValue("config_dir", configDir);
                        openVpnKey.SetValue("config_ext", "ovpn");
                        openVpnKey.SetValue("exe_path", exePath);
                        openVpnKey.SetValue("log_append", "1");
                        openVpnKey.SetValue("log_dir", logDir);
                        openVpnKey.SetValue("priority", "NORMAL_PRIORITY_CLASS");
                        openVpnKey.SetValue("service_only", "1");
                        openVpnKey.Close();
                        parentKey.Close();

                    }
                    catch (Exception exc)
                    {
                        Console.Error.WriteLine(exc.Message);
                        Environment.ExitCode = 1;
                    }
                }
            }
            else if (param[0] == "-uninstall")
            {

                // Uninstall uses only the removal step with the helper's "-remove" argument. Its
                // catch is empty, so a failed removal or a timeout leaves the exit code unchanged.
                try
                {

                    int exitcode = -1;
                    string openVpnFolder = param[1];
                    string programPath = Path.Combine(openVpnFolder, "bin\\openvpnserv.exe");
                    string resultText = string.Empty;
                    string resultError = string.Empty;
                    using (Process process = new Process())
                    {
                        try
                        {
                            process.StartInfo.UseShellExecute = false;
                            process.StartInfo.CreateNoWindow = true;
                            process.StartInfo.RedirectStandardError = true;
                            process.StartInfo.RedirectStandardOutput = true;
                            process.StartInfo.FileName = programPath;
                            process.StartInfo.Arguments = "-remove";
                            process.Start();
                            var processTask = Task.Factory.StartNew(() => process.WaitForExit(1000));

                            using (var taskText = Task.Factory.StartNew(ReadStream, process.StandardOutput))
                            using (var taskError = Task.Factory.StartNew(ReadStream, process.StandardError))
                            {
                                var isExit = processTask.Result;

                                if (!isExit)
                                {
                                    process.Kill(); // terminate the process
                                }

                                Task.WaitAll(taskText, taskError);

                                if (!isExit)
                                    throw new TimeoutException("Process wait timeout expired");

                                exitcode = process.ExitCode;

                                resultText = taskText.Result;
                                resultError = taskError.Result;
                            }

                        }
                        finally
                        {

                        }
                    }
                }

                catch (Exception exc)
                {
                }

                // Deletes the same registry keys that install creates, using the same
                // delete-if-present blocks. Every catch in this branch is empty, so uninstall
                // never reports a registry failure.
                if (Environment.Is64BitOperatingSystem)
                {

                    try
                    {
                        try
                        {
                            var oldKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\OpenVPN", true);

                            if (oldKey != null)
                            {
                                var softwareKey = Registry.LocalMachine.OpenSubKey("SOFTWARE", true);
                                softwareKey.DeleteSubKeyTree("OpenVPN");
                                softwareKey.Close();
                            }
                            else
                            {

                            }
                            oldKey.Close();


                        }
                        catch
                        {
                        }

                        try
                        {
                            var oldWow6432NodeKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\OpenVPN", true);
                            if (oldWow6432NodeKey != null)
                            {
                                var wow6432NodeKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node", true);
                                wow6432NodeKey.DeleteSubKeyTree("OpenVPN");
                                wow6432NodeKey.Close();
                            }
                            oldWow6432NodeKey.Close();
                        }
                        catch
                        {
                        }

                    }
                    catch
                    {

                    }
                }
                else
                {
                    // On a 32-bit system only the SOFTWARE copy is deleted, which matches where
                    // the install branch wrote it.
                    try
                    {
                        try
                        {
                            var oldKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\OpenVPN", true);
                            if (oldKey != null)
                            {
                                var softwareKey = Registry.LocalMachine.OpenSubKey("SOFTWARE", true);
                                softwareKey.DeleteSubKeyTree("OpenVPN");
                                softwareKey.Close();
                            }
                            oldKey.Close();

                        }
                        catch
                        {
                        }

                    }
                    catch
                    {

                    }
                }

            }
        }

        /// <summary>
        /// Helper for the reader tasks. It takes an object so it fits the
        /// Task.Factory.StartNew(Action&lt;object&gt;, state) overload, and returns everything the
        /// stream yields until the child closes it.
        /// </summary>
        static string ReadStream(Object streamReader)
        {
            return ((StreamReader)streamReader).ReadToEnd();
        }
    }
}
