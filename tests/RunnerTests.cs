/*
 * Each test drives an IRunner and checks what it hands back as text or PowerShell objects. The C#,
 * VB and file tests compile a class, then create it from one string of constructor arguments and
 * call a method with another string of arguments. Other tests cover buffered output, running
 * PowerShell code and files with name=value parameters, the PowerShell version check against a
 * private Mono registry, and errors that come back as strings or output objects instead of
 * exceptions.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Management.Automation;
using Microsoft.Win32;
using Xunit;

namespace dotNET.Tests
{
    public class RunnerTests
    {
        /// <summary>
        /// Make needs Regex from System.dll, so whether this class compiles depends on that
        /// assembly being referenced.
        /// </summary>
        private const string SlugClass = "namespace T { public class Slug { private string text;"
            + " public Slug(string first, string second) { this.text = first + \" \" + second; }"
            + " public string Make(string separator) { return System.Text.RegularExpressions.Regex.Replace(this.text, \"\\\\s+\", separator); } } }";

        /// <summary>
        /// xUnit builds a new RunnerTests for each Fact, so every test starts with its own Runner
        /// and no added assemblies, output mode or compiled class carries over.
        /// </summary>
        private IRunner runner = new Runner();

        [Fact]
        public void CompilesCSharpWithAddedAssemblyAndRunsItsMethod()
        {
            this.runner.AddAssembly = "System.dll";
            Assert.Null(this.runner.CompileCode("CS", SlugClass));
            // The constructor gets " hello " and "world", which are split at the comma and
            // trimmed. Make turns "hello world" into "hello-world"; without the trim the result
            // would be "-hello--world".
            Assert.Equal("hello-world", this.runner.Run("T.Slug", " hello ,world", "Make", "-"));

            this.runner.ClearAssemblies();
            // Clearing drops System.dll, so the same source now fails to compile.
            Assert.StartsWith("Error: Compilation failed", this.runner.CompileCode("CS", SlugClass));
        }

        [Fact]
        public void CompilesVisualBasicAndRunsItsMethod()
        {
            string code = "Public Class Adder\n Private first As Integer\n Public Sub New(first As String)\n Me.first = Integer.Parse(first)\n End Sub\n"
                + " Public Function Add(second As String) As String\n Return (Me.first + Integer.Parse(second)).ToString()\n End Function\nEnd Class";
            Assert.Null(this.runner.CompileCode("VB", code));
            // "40" goes to New and "2" to Add, and 40 + 2 returns "42".
            Assert.Equal("42", this.runner.RunString("Adder", "40", "Add", "2"));
        }

        [Fact]
        public void CompilesFileAndRunsItsMethod()
        {
            string fileName = Path.GetTempFileName();
            File.WriteAllText(fileName, "public class Echo { public string Say(string a, string b) { int unused; return b + a; } }");
            // The lowercase language name works too. The unused local only raises a warning, and
            // the expected null shows a warning is not reported as an error.
            Assert.Null(this.runner.CompileFile("cs", fileName));
            // The fifth argument makes "|" the separator, so Say gets a = "a" and b = "b" and
            // returns b + a, "ba".
            Assert.Equal("ba", this.runner.RunString("Echo", "", "Say", "a|b", "|"));
            File.Delete(fileName);
        }

        [Fact]
        public void BufferModeGathersOutputUntilCleared()
        {
            this.runner.CompileCode("CS", "public class Echo { public string Say(string a) { return a; } }");
            this.runner.OutputMode = 1;
            this.runner.OutputMode = 2;
            // In mode 2 the calls return null, and each result is added to OutputString followed
            // by a newline.
            Assert.Null(this.runner.RunString("Echo", "", "Say", "one"));
            Assert.Null(this.runner.RunPSCodeString("'two'"));
            Assert.Equal("one" + Environment.NewLine + "two" + Environment.NewLine, this.runner.OutputString);

            this.runner.ClearOutput();
            Assert.Equal(string.Empty, this.runner.OutputString);
        }

        [Fact]
        public void RunsPowerShellCodeWithParameters()
        {
            // The single quote survives because the stub's Quote doubles it inside a single-quoted
            // PowerShell string. The script writes two objects, a string and 42.
            Collection<PSObject> output = this.runner.RunPSCode("param($Name, $Count) \"$Name x$Count\"; [int]$Count * 2", "Name=Ünïcode 'q', Count=21");
            Assert.Equal(new[] { "Ünïcode 'q' x21", "42" }, new[] { output[0].ToString(), output[1].ToString() });
            // Only the first '=' splits name from value, and with "|" as separator the ';' stays
            // in the value.
            Assert.Equal("Server=db;User=me" + Environment.NewLine, this.runner.RunPSCodeString("param($Conn) $Conn", "Conn=Server=db;User=me", "|", false));
        }

        [Fact]
        public void RunsPowerShellFile()
        {
            string fileName = Path.GetTempFileName();
            File.WriteAllText(fileName, "param($Left, $Right)\n[int]$Left * [int]$Right");
            Assert.Equal("42", this.runner.RunPSFile(fileName, "Left=6;Right=7", ";")[0].ToString());
            Assert.Equal("42" + Environment.NewLine, this.runner.RunPSFileString(fileName, "Left=6;Right=7", ";"));
            File.Delete(fileName);
        }

        [Fact]
        public void TellsWhetherPowerShellFiveOrLaterIsInstalled()
        {
            string registry = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // Mono reads its registry from this path, so the check starts with no PowerShell key
            // and the machine's registry is left alone.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
            Assert.False(this.runner.IsPowerShellInstalled());

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\PowerShell\3\PowerShellEngine"))
            {
                key.SetValue("PowerShellVersion", "4.0");
                Assert.False(this.runner.IsPowerShellInstalled());
                // "10.0" passes where "4.0" fails, which shows the versions are compared as
                // numbers; compared as text, "10.0" would sort below "5".
                key.SetValue("PowerShellVersion", "10.0");
                Assert.True(this.runner.IsPowerShellInstalled());
                key.SetValue("PowerShellVersion", "5.1.19041");
                Assert.True(this.runner.IsPowerShellInstalled());
            }
            Assert.Equal("5.1.19041", this.runner.PowerShellVersion);
            Directory.Delete(registry, true);
        }

        [Fact]
        public void CompileErrorsComeBackAsText()
        {
            // Run before any compile returns an error string.
            Assert.Equal("Error: Compiling code missed", this.runner.Run("Echo"));
            Assert.Equal("Error: Language unknown", this.runner.CompileCode("PY", "print(1)"));
            Assert.Equal("Error: Code missed", this.runner.CompileCode("CS", "  "));
            Assert.Contains("CS1525", this.runner.CompileCode("CS", "public class Broken { int x = ; }"));
            Assert.Contains("JScript .NET compiler is not available", this.runner.CompileCode("JS", "var x = 1;"));
            Assert.Equal("Error: The file doesn't exists", this.runner.CompileFile("CS", "/nonexistent.cs"));
        }

        [Fact]
        public void PowerShellErrorsComeBackAsOutput()
        {
            // The stub's Invoke throws on a failed script, and the error text comes back as the
            // first output object.
            Assert.Contains("boom", this.runner.RunPSCode("throw 'boom'")[0].ToString());
            Assert.Equal("Error: The file doesn't exists", this.runner.RunPSFile("/nonexistent.ps1")[0].ToString());
            Assert.Equal("Error: The file doesn't exists", this.runner.RunPSFileString("/nonexistent.ps1"));
        }
    }
}
