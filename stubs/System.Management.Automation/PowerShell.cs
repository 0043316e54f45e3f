// Stand-in for the PowerShell engine's hosting API (System.Management.Automation), which has no
// build that runs under Mono. It holds only the members Runner calls. Invoke hands the script and
// its parameters on to real PowerShell: the pwsh program found on PATH.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace System.Management.Automation
{
    public class PSObject
    {
        private object baseObject;

        public PSObject(object obj)
        {
            this.baseObject = obj;
        }

        public override string ToString()
        {
            return this.baseObject.ToString();
        }
    }

    public class PowerShell : IDisposable
    {
        // Runs the script read from standard input with the parameters set before it, writes each
        // output object's string form ended by a NUL, and on a parse or terminating error writes
        // only the error's text to standard error and exits 1.
        private const string HostScript =
            "try { $s = [scriptblock]::Create([Console]::In.ReadToEnd()) }" +
            " catch { [Console]::Error.Write($_.Exception.InnerException.Message); exit 1 }" +
            " try { & $s @p 2>$null 3>$null 4>$null 5>$null 6>$null | ForEach-Object { [Console]::Out.Write([string]$_ + [char]0) } }" +
            " catch { [Console]::Error.Write($_.Exception.Message); exit 1 }";

        private string script = string.Empty;
        private List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();

        public Runspace Runspace { get; set; }

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public PowerShell AddScript(string script)
        {
            this.script = script;
            return this;
        }

        public PowerShell AddParameter(string parameterName, object value)
        {
            this.parameters.Add(new KeyValuePair<string, object>(parameterName, value));
            return this;
        }

        public Collection<PSObject> Invoke()
        {
            StringBuilder command = new StringBuilder("$p = @{}; ");
            foreach (KeyValuePair<string, object> parameter in this.parameters)
            {
                command.Append("$p[" + Quote(parameter.Key) + "] = " + Quote(Convert.ToString(parameter.Value)) + "; ");
            }
            command.Append(HostScript);

            ProcessStartInfo startInfo = new ProcessStartInfo("pwsh", "-NoProfile -NonInteractive -EncodedCommand "
                + Convert.ToBase64String(Encoding.Unicode.GetBytes(command.ToString())));
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.StandardOutputEncoding = Encoding.UTF8;
            startInfo.StandardErrorEncoding = Encoding.UTF8;

            using (Process process = Process.Start(startInfo))
            {
                byte[] code = new UTF8Encoding(false).GetBytes(this.script);
                process.StandardInput.BaseStream.Write(code, 0, code.Length);
                process.StandardInput.Close();

                Task<string> errors = process.StandardError.ReadToEndAsync();
                string[] objects = process.StandardOutput.ReadToEnd().Split('\0');
                process.WaitForExit();

                if (process.ExitCode != 0)
                    throw new Exception(errors.Result);

                // The text after the last NUL is empty.
                Collection<PSObject> output = new Collection<PSObject>();
                for (int i = 0; i < objects.Length - 1; i++)
                {
                    output.Add(new PSObject(objects[i]));
                }
                return output;
            }
        }

        // Each Invoke starts and ends its own pwsh process, so nothing is held between calls.
        public void Dispose()
        {
        }

        // A single-quoted PowerShell string; each kind of single quote inside is doubled.
        private static string Quote(string text)
        {
            return "'" + Regex.Replace(text, "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";
        }
    }
}

namespace System.Management.Automation.Runspaces
{
    public enum PSThreadOptions
    {
        Default,
        UseNewThread,
        ReuseThread,
        UseCurrentThread
    }

    public class Runspace
    {
        public ApartmentState ApartmentState { get; set; }

        public PSThreadOptions ThreadOptions { get; set; }

        public void Open()
        {
        }

        public void Close()
        {
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace()
        {
            return new Runspace();
        }
    }
}
