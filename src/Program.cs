using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace OpenVPNInstallation
{
    class Program
    {
        static void Main(string[] _args)
        {
            var param = _args[0].Split(',');

            if (param[0] == "-install")
            {
                try
                {

                    int exitcode = -1;
                    string d = param[1];
                    string p = Path.Combine(d, "bin\\openvpnserv.exe");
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
                            process.StartInfo.FileName = p;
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

                try
                {

                    int exitcode = -1;
                    string d = param[1];
                    string p = Path.Combine(d, "bin\\openvpnserv.exe");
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
                            process.StartInfo.FileName = p;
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
                    Console.Error.WriteLine(exc.Message);
                    Environment.ExitCode = 1;
                }
                #region AssignAccessrightsToOVpnServ
                try
                {
                    int exitcode = -1;
                    string d = param[1];
                    string p = Path.Combine(d, "bin\\subinacl.exe");
                    string resultText = string.Empty;
                    string resultError = string.Empty;
                    try
                    {
                        string wFile = string.Empty;
                    }
                    catch
                    {
                    }
                    string arguments = "/SERVICE \"OpenVPNService\" /GRANT=everyone=RTO";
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
                            process.StartInfo.FileName = p;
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

                if (Environment.Is64BitOperatingSystem)
                {

                    try
                    {
                        try
                        {
                            var softDeleteVersionSub1 = Registry.LocalMachine.OpenSubKey("SOFTWARE\\OpenVPN", true);

                            if (softDeleteVersionSub1 != null)
                            {
                                var hkcuSoftSub2 = Registry.LocalMachine.OpenSubKey("SOFTWARE", true);
                                hkcuSoftSub2.DeleteSubKeyTree("OpenVPN");
                                hkcuSoftSub2.Close();
                            }
                            else
                            {

                            }
                            softDeleteVersionSub1.Close();


                        }
                        catch
                        {
                        }

                        try
                        {
                            var getSub1 = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\OpenVPN", true);
                            if (getSub1 != null)
                            {
                                var hlcmSoftSub2 = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node", true);
                                hlcmSoftSub2.DeleteSubKeyTree("OpenVPN");
                                hlcmSoftSub2.Close();
                            }
                            getSub1.Close();
                        }
                        catch
                        {
                        }

                        string c = param[2];
                        string d = param[1];
                        string o = Path.Combine(c, "ovpn");
                        string e = Path.Combine(d, "bin\\openvpn.exe");
                        string l = Path.Combine(c, "log");
                        var hlcmSioft = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node", true);
                        RegistryKey sub2 = hlcmSioft.CreateSubKey("OpenVPN");
                        sub2.SetValue("allow_edit", "1");
                        sub2.SetValue("allow_password", "1");
                        sub2.SetValue("config_dir", o);
                        sub2.SetValue("config_ext", "ovpn");
                        sub2.SetValue("exe_path", e);
                        sub2.SetValue("log_append", "1");
                        sub2.SetValue("log_dir", l);
                        sub2.SetValue("priority", "NORMAL_PRIORITY_CLASS");
                        sub2.SetValue("service_only", "1");
                        sub2.Close();
                        hlcmSioft.Close();

                    }
                    catch (Exception exc)
                    {
                        Console.Error.WriteLine(exc.Message);
                        Environment.ExitCode = 1;
                    }
                }
                else
                {
                    try
                    {
                        try
                        {
                            var softDeleteVersionSub1Ia32 = Registry.LocalMachine.OpenSubKey("SOFTWARE\\OpenVPN", true);
                            if (softDeleteVersionSub1Ia32 != null)
                            {
                                var hkcuSoftSubIa32 = Registry.LocalMachine.OpenSubKey("SOFTWARE", true);
                                hkcuSoftSubIa32.DeleteSubKeyTree("OpenVPN");
                                hkcuSoftSubIa32.Close();
                            }
                            softDeleteVersionSub1Ia32.Close();

                        }
                        catch
                        {
                        }

                        string c = param[2];
                        string d = param[1];
                        string o = Path.Combine(c, "ovpn");
                        string e = Path.Combine(d, "bin\\openvpn.exe");
                        string l = Path.Combine(c, "log");
                        var hlcmSsoft = Registry.LocalMachine.OpenSubKey("SOFTWARE", true);
                        RegistryKey sub2 = hlcmSsoft.CreateSubKey("OpenVPN");
                        sub2.SetValue("allow_edit", "1");
                        sub2.SetValue("allow_password", "1");
                        sub2.SetValue("config_dir", o);
                        sub2.SetValue("config_ext", "ovpn");
                        sub2.SetValue("exe_path", e);
                        sub2.SetValue("log_append", "1");
                        sub2.SetValue("log_dir", l);
                        sub2.SetValue("priority", "NORMAL_PRIORITY_CLASS");
                        sub2.SetValue("service_only", "1");
                        sub2.Close();
                        hlcmSsoft.Close();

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

                try
                {

                    int exitcode = -1;
                    string d = param[1];
                    string p = Path.Combine(d, "bin\\openvpnserv.exe");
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
                            process.StartInfo.FileName = p;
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

                if (Environment.Is64BitOperatingSystem)
                {

                    try
                    {
                        try
                        {
                            var softDeleteVersionSub1 = Registry.LocalMachine.OpenSubKey("SOFTWARE\\OpenVPN", true);

                            if (softDeleteVersionSub1 != null)
                            {
                                var hkcuSoftSub2 = Registry.LocalMachine.OpenSubKey("SOFTWARE", true);
                                hkcuSoftSub2.DeleteSubKeyTree("OpenVPN");
                                hkcuSoftSub2.Close();
                            }
                            else
                            {

                            }
                            softDeleteVersionSub1.Close();


                        }
                        catch
                        {
                        }

                        try
                        {
                            var getSub1 = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\OpenVPN", true);
                            if (getSub1 != null)
                            {
                                var hlcmSoftSub2 = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node", true);
                                hlcmSoftSub2.DeleteSubKeyTree("OpenVPN");
                                hlcmSoftSub2.Close();
                            }
                            getSub1.Close();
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
                    try
                    {
                        try
                        {
                            var softDeleteVersionSub1Ia32 = Registry.LocalMachine.OpenSubKey("SOFTWARE\\OpenVPN", true);
                            if (softDeleteVersionSub1Ia32 != null)
                            {
                                var hkcuSoftSubIa32 = Registry.LocalMachine.OpenSubKey("SOFTWARE", true);
                                hkcuSoftSubIa32.DeleteSubKeyTree("OpenVPN");
                                hkcuSoftSubIa32.Close();
                            }
                            softDeleteVersionSub1Ia32.Close();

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

        static string ReadStream(Object streamReader)
        {
            var resultReader = ((StreamReader)streamReader).ReadToEnd();
            return resultReader;
        }
    }
}
