/*
 * Lets COM clients compile C#, VB or JScript source into an in-memory assembly, create a type from
 * it and call one of its public methods with string arguments; it can also run PowerShell scripts
 * in a fresh runspace. The object keeps state between calls. Referenced assemblies are fed into
 * every compile. The latest CompilerResults is used by Run and RunString. The output mode and
 * buffer decide whether RunString and RunPSCodeString return text or collect it. The version
 * string is filled in by IsPowerShellInstalled. So assemblies must be added before compiling, a
 * compile must come before Run, and PowerShellVersion stays empty until IsPowerShellInstalled has
 * read the registry.
 */
using System;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Reflection;
using Microsoft.CSharp;
using Microsoft.VisualBasic;
using Microsoft.JScript;
using System.CodeDom.Compiler;
using System.IO;
using System.Text;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Microsoft.Win32;

namespace dotNET {
    /// <summary>
    /// Guid and ProgId identify the class to COM clients, and ClassInterfaceType.None means clients
    /// reach it only through the members of IRunner.
    /// </summary>
    [Guid("F74061D5-0310-4296-91DA-633EDEBD6EAE")]
    [ProgId("dotNET.Runner")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class Runner : IRunner
    {
        /// <summary>
        /// In OutputDirect (0) the string methods return their result, while in OutputBuffer (1)
        /// they append it to outputString and return null.
        /// </summary>
        private const Int32 OutputDirect = 0;
        private const Int32 OutputBuffer = 1;

        /// <summary>
        /// Buffered text accumulates across calls until ClearOutput empties it.
        /// </summary>
        private string outputString = string.Empty;
        private Int32 outputMode = OutputDirect;
        /// <summary>
        /// References persist across compiles and are applied to each one until ClearAssemblies
        /// runs.
        /// </summary>
        private List<string> assemblies = new List<string>();
        /// <summary>
        /// Holds the latest compile result, including one that had errors, because only an empty or
        /// missing Code leaves it unchanged.
        /// </summary>
        private CompilerResults CompResults;
        private string PSVersion = string.Empty;

        public Int32 OutputMode
        {
            get
            {
                return outputMode;
            }

            set
            {
                // Values outside 0..1 are silently ignored, so the previous mode stays in effect.
                if ((value >= OutputDirect) && (value <= OutputBuffer))
                    outputMode = value;
            }
        }

        public string OutputString
        {
            get
            {
                return outputString;
            }
        }

        public void ClearOutput()
        {
            this.outputString = string.Empty;
        }

        /// <summary>
        /// Write-only: each assignment appends one reference, and duplicates are kept.
        /// </summary>
        public string AddAssembly
        {
            set
            {
                this.assemblies.Add(value);
            }
        }

        public void ClearAssemblies()
        {
            this.assemblies.Clear();
        }

        /// <summary>
        /// Returns null on success and an "Error: ..." text otherwise, and a build with only
        /// warnings counts as success.
        /// </summary>
        public string CompileCode(string Language, string Code, bool IncludeDebugInformation = true, Int32 WarningLevel = 3)
        {
            // "CompilerVersion" = "v4.0" selects the .NET 4 compiler for the C# and VB providers,
            // while the JScript provider is created without options.
            Dictionary<string, string> providerOptions = new Dictionary<string, string> { {"CompilerVersion", "v4.0"}};
            CodeDomProvider codeProvider = null;

           // Matching is case-insensitive through ToUpper, so "cs", "Cs" and "CS" all pick C#.
           switch (Language.ToUpper())
            {
                case "CS":
                    codeProvider = new CSharpCodeProvider(providerOptions);
                    break;
                case "VB":
                    codeProvider = new VBCodeProvider(providerOptions);
                    break;
                case "JS":
                    codeProvider = new JScriptCodeProvider();
                    break;
                default:
                    return "Error: Language unknown";
            }

            // The result is a library kept in memory, so no executable file is written.
            CompilerParameters cp = new CompilerParameters();
            cp.GenerateInMemory = true;
            cp.GenerateExecutable = false;
            cp.IncludeDebugInformation = IncludeDebugInformation;
            cp.WarningLevel = WarningLevel;

            // Add assemblies
            foreach (string assembly in this.assemblies)
            {
                cp.ReferencedAssemblies.Add(assembly);
            }

            // Compile source

            if (string.IsNullOrEmpty(Code.Trim()))
                return "Error: Code missed";

            // CompResults is replaced here even when the build fails, so a later Run works against
            // the failed result rather than an earlier good one.
            CompResults = codeProvider.CompileAssemblyFromSource(cp, Code);

            // The raw compiler console text is used instead of the Errors collection, so messages
            // appear exactly as the compiler printed them.
            StringCollection cpo = CompResults.Output;
            string compileErrors = "Error: Compilation failed";

            // Errors also lists warnings, so only a build with errors is reported as failed.
            if (CompResults.Errors.HasErrors)
            {
                // A newline follows the heading only when there are output lines to append after
                // it.
                if (cpo.Count > 0)
                    compileErrors += Environment.NewLine;

                foreach (string st in cpo)
                {
                    // Blank lines and the compiler's two banner lines are dropped, leaving only
                    // diagnostics.
                    if (!string.IsNullOrEmpty(st))
                        if ((!st.Contains("This compiler is provided as part of the Microsoft (R) .NET Framework")) 
                            && (!st.Contains("Copyright (C) Microsoft Corporation. All rights reserved.")))
                        compileErrors += st + Environment.NewLine;
                }

                return compileErrors;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the file and passes its text to CompileCode, and any read failure comes back as
        /// "Error: " plus the exception message.
        /// </summary>
        public string CompileFile(string Language, string FileName, bool IncludeDebugInformation = true, Int32 WarningLevel = 3)
        {
            if (File.Exists(FileName))
            {
                try
                {
                    string code = File.ReadAllText(FileName);
                    return CompileCode(Language, code, IncludeDebugInformation, WarningLevel);
                }
                catch (Exception ex)
                {
                    return "Error: " + ex.Message;
                }
            }
            else
            {
                return "Error: The file doesn't exists";
            }
        }

        [STAThread]
        public object Run(string Instance, string ConstructorParameters = "", string Method = "", string MethodParameters = "", string Separator = ",")
        {
            // Requires a CompileCode or CompileFile call on this same object first.
            if (CompResults == null)
                return "Error: Compiling code missed";

            // Creating constructor parameters if needed
            object[] constructorParameters = null;

            if (!string.IsNullOrEmpty(ConstructorParameters))
            {
                // Only the first character of Separator splits the text, so "a, b" with "," gives
                // "a" and "b" after the trim below.
                string[] cp = ConstructorParameters.Split(Separator[0]);


                // Fixing constructor parameters

                for (int j=0; j<cp.Length; j++)
                {
                    cp[j] = cp[j].Trim();
                }

                // Arguments stay strings, so the default binder must find a constructor whose
                // parameter count matches and whose parameters accept strings.
                constructorParameters = cp;
            }


            // Creating method parameters

            object[] methodParameters = null;

            if (!string.IsNullOrEmpty(MethodParameters))
            {
                string[] mp = MethodParameters.Split(Separator[0]);

                for (int j = 0; j < mp.Length; j++)
                {
                    mp[j] = mp[j].Trim();
                }

                methodParameters = mp;
            }


            // Invoking method
            try
            {
                // Instance must be the type's full name including its namespace, matched
                // case-sensitively. CreateInstance returns null when no such type exists, and with
                // a Method given that null surfaces as an error string through the catch.
                object instance = CompResults.CompiledAssembly.CreateInstance(Instance, false, BindingFlags.CreateInstance | BindingFlags.Public | BindingFlags.Instance, null, constructorParameters, null, null);

                if (!string.IsNullOrEmpty(Method))
                {
                    // GetMethod looks up a public method by name alone, so an overloaded name
                    // throws an ambiguity exception, and an unknown name gives null, which fails
                    // at Invoke. Both end in the catch.
                    MethodInfo mi = instance.GetType().GetMethod(Method);

                    // A void method returns null. An exception thrown inside the invoked method
                    // arrives wrapped in TargetInvocationException, so the returned message is the
                    // wrapper's rather than the inner one.
                    return mi.Invoke(instance, methodParameters);
                }
            }
            catch (Exception ex)
            {
                return "Error: " + ex.Message;
            }

            // Without a Method the constructor still runs, but nothing is returned.
            return null;
        }

        [STAThread]
        public string RunString(string Instance, string ConstructorParameters = "", string Method = "", string MethodParameters = "", string Separator = ",")
        {
            // Error strings from Run also pass through the output mode, so in buffer mode they
            // land in outputString.
            object returnValue = Run(Instance, ConstructorParameters, Method, MethodParameters, Separator); 

            // A null result, from a void method or when no method was named, is neither returned
            // nor buffered.
            if (returnValue == null)
                return null;

            switch (outputMode)
            {
                case OutputDirect:
                    return returnValue.ToString();
                case OutputBuffer:
                    // Buffer mode adds the text and a newline, then returns null, and callers read
                    // the collected text through OutputString.
                    this.outputString += returnValue.ToString() + Environment.NewLine;
                    break;
            }

            return null;
        }

        /// <summary>
        /// Looks under the PowerShell\3 engine key, falling back to the Wow6432Node copy, and
        /// reports true only when the major version is 5 or higher.
        /// </summary>
        public bool IsPowerShellInstalled()
        {
            const string PSkey = @"Software\Microsoft\PowerShell\3\PowerShellEngine";
            const string PSkey_x64 = @"Software\Wow6432Node\Microsoft\PowerShell\3\PowerShellEngine";

            RegistryKey rk;
            object rkObject;
            Int32 version;

            try
            {
                rk = Registry.LocalMachine.OpenSubKey(PSkey);
                if (rk == null)
                    rk = Registry.LocalMachine.OpenSubKey(PSkey_x64);

                if (rk == null)
                    return false;

                rkObject = rk.GetValue("PowerShellVersion");
                if (rkObject != null)
                {
                    // The string is stored before parsing, so PowerShellVersion shows the registry
                    // value even when this returns false for a version below 5.
                    this.PSVersion = rkObject.ToString();
                    // The number before the first '.' is the major version, so "5.1.19041" gives 5.
                    // A value that does not start with a number throws and lands in the catch,
                    // returning false.
                    version = Int32.Parse(this.PSVersion.Split('.')[0]);

                    if (version < 5)
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
                else
                {
                    return false;
                }

            }
            catch
            {
                return false;
            }
        }

        public String PowerShellVersion
        {
            get
            {
                return this.PSVersion;
            }
        }

        /// <summary>
        /// Each call opens its own runspace and closes it before returning, and any exception is
        /// returned as a one-element collection holding the exception text instead of being thrown.
        /// </summary>
        public Collection<PSObject> RunPSCode(string Code, string Parameters = "", string Separator = ",", bool STA = true)
        {
            string[] psParameters = null;

            // Creating parameters if needed
            if (!string.IsNullOrEmpty(Parameters))
            {
                // Entries are not trimmed here; the name and value of each are trimmed later, when
                // they are added to the script.
                psParameters = Parameters.Split(Separator[0]);
            }

            Collection<PSObject> PSOutput = new Collection<PSObject>();
            Runspace rs;

            // Creating runspace
            try
            {
                rs = RunspaceFactory.CreateRunspace();

                // Create STA Runspace
                if (STA)
                {
                    rs.ApartmentState = System.Threading.ApartmentState.STA;
                }
                else   // Create MTA Runspace
                {
                    rs.ApartmentState = System.Threading.ApartmentState.MTA;
                }

                // ReuseThread runs every invocation in this runspace on the same thread, which
                // keeps the chosen apartment state.
                rs.ThreadOptions = PSThreadOptions.ReuseThread;
                rs.Open();
            }
            catch (Exception ex)
            {
                PSOutput.Add(new PSObject(ex.ToString()));
                return PSOutput;
            }

            // Creating pipeline
            PowerShell psh;

            try
            {
                psh = PowerShell.Create();
                psh.Runspace = rs;
                // The parameters added below attach to this script, so they arrive as named
                // parameters of the script itself.
                psh.AddScript(Code);
            }
            catch (Exception ex)
            {
                rs.Close();
                PSOutput.Add(new PSObject(ex.ToString()));
                return PSOutput;
            }

            try
            {
                if (psParameters != null)
                {
                    // Adding parameters if needed
                    foreach (string ps in psParameters)
                    {
                        // Each entry must be "name=value"; an entry without '=' makes sParam[1] throw
                        // IndexOutOfRangeException, which comes back as output like other failures.
                        // Only the first '=' splits, so "a=b=c" passes "b=c" for a.
                        string[] sParam = ps.Split(new char[] { '=' }, 2);

                        psh.AddParameter(sParam[0].Trim(), sParam[1].Trim());
                    }
                }

                // Invoking command(s)
                PSOutput = psh.Invoke();
            }
            catch (Exception ex)
            {
                psh.Dispose();
                rs.Close();
                PSOutput.Add(new PSObject(ex.ToString()));
                return PSOutput;
            }

            // The PowerShell instance is disposed before the runspace it uses is closed, in the
            // same order as in the failure path above.
            psh.Dispose();
            rs.Close();

            return PSOutput;
        }

        /// <summary>
        /// Reads the script and hands it to RunPSCode, and a missing file or read failure comes
        /// back as a one-element collection holding the message.
        /// </summary>
        public Collection<PSObject> RunPSFile(string FileName, string Parameters = "", string Separator = ",", bool STA = true)
        {
            Collection<PSObject> PSOutput = new Collection<PSObject>();

            if (File.Exists(FileName))
            {
                try
                {
                    string code = File.ReadAllText(FileName);
                    return RunPSCode(code, Parameters, Separator, STA);
                }
                catch (Exception ex)
                {
                    PSOutput.Add(new PSObject(ex.ToString()));
                    return PSOutput;
                }
            }
            else
            {
                PSOutput.Add(new PSObject("Error: The file doesn't exists"));
                return PSOutput;
            }
        }

        /// <summary>
        /// Each output object becomes one line of text through its ToString, including exception
        /// text that RunPSCode returned as output.
        /// </summary>
        public String RunPSCodeString(string Code, string Parameters = "", string Separator = ",", bool STA = true)
        {
            Collection<PSObject> psOut = RunPSCode(Code, Parameters, Separator, STA);

            if (psOut == null)
                return null;

            StringBuilder psBuffer = new StringBuilder();

            foreach (PSObject ps in psOut)
            {
                psBuffer.AppendLine(ps.ToString());
			}

            // The same two modes apply as in RunString, but in buffer mode the whole block is
            // appended, already ending in a newline after each object.
            switch (outputMode)
            {
                case OutputDirect:
                    return psBuffer.ToString();
                case OutputBuffer:
                    this.outputString += psBuffer.ToString();
                    break;
            }

            return null;
        }

        /// <summary>
        /// Reads the script and passes its text to RunPSCodeString, and read failures come back as
        /// "Error: " plus the exception message.
        /// </summary>
        public String RunPSFileString(string FileName, string Parameters = "", string Separator = ",", bool STA = true)
        {
            if (File.Exists(FileName))
            {
                try
                {
                    string code = File.ReadAllText(FileName);
                    return RunPSCodeString(code, Parameters, Separator, STA);
                }
                catch (Exception ex)
                {
                    return "Error: " + ex.Message;
                }
            }
            else
            {
                return "Error: The file doesn't exists";
            }
        }
    }

    /// <summary>
    /// As a dual interface, it serves both late-bound IDispatch callers and early-bound clients,
    /// and the DispId values fix each member's dispatch number.
    /// </summary>
    [Guid("173DCEFA-2B84-43BB-B5F3-DB527F1ED1F1")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    public interface IRunner
    {
        [DispId(1)]
        Int32 OutputMode { get; set; }

        [DispId(2)]
        String OutputString { get; }

        [DispId(3)]
        void ClearOutput();

        [DispId(4)]
        String AddAssembly { set; }

        [DispId(5)]
        void ClearAssemblies();

        [DispId(6)]
        String CompileCode(string Language, string Code, bool IncludeDebugInformation = true, Int32 WarningLevel = 3);

        [DispId(7)]
        String CompileFile(string Language, string FileName, bool IncludeDebugInformation = true, Int32 WarningLevel = 3);

        [DispId(8)]
        object Run(String Instance, string ConstructorParameters = "", string Method = "", string MethodParameters = "", string Separator = ",");

        [DispId(9)]
        String RunString(String Instance, string ConstructorParameters = "", string Method = "", string MethodParameters = "", string Separator = ",");

        [DispId(10)]
        Boolean IsPowerShellInstalled();

        [DispId(11)]
        String PowerShellVersion { get; }

        [DispId(12)]
        Collection<PSObject> RunPSCode(string Code, string Parameters = "", string Separator = ",", bool STA = true);

        [DispId(13)]
        Collection<PSObject> RunPSFile(string FileName, string Parameters = "", string Separator = ",", bool STA = true);

        [DispId(14)]
        String RunPSCodeString(string Code, string Parameters = "", string Separator = ",", bool STA = true);

        [DispId(15)]
        String RunPSFileString(string FileName, string Parameters = "", string Separator = ",", bool STA = true);
    }
}
