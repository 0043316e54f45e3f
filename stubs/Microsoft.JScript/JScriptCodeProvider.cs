// Stand-in for Microsoft.JScript's JScriptCodeProvider. No JScript .NET compiler runs under Mono
// or is served by any registry, so every compile returns one error saying so and builds nothing.
using System;
using System.CodeDom.Compiler;

namespace Microsoft.JScript
{
    public class JScriptCodeProvider : CodeDomProvider
    {
        private const string NotAvailable = "The JScript .NET compiler is not available on this machine";

        public override CompilerResults CompileAssemblyFromSource(CompilerParameters options, params string[] sources)
        {
            CompilerResults results = new CompilerResults(options.TempFiles);
            results.Errors.Add(new CompilerError(string.Empty, 0, 0, "JS0001", NotAvailable));
            results.Output.Add(NotAvailable);
            return results;
        }

        [Obsolete]
        public override ICodeCompiler CreateCompiler()
        {
            throw new NotSupportedException(NotAvailable);
        }

        [Obsolete]
        public override ICodeGenerator CreateGenerator()
        {
            throw new NotSupportedException(NotAvailable);
        }
    }
}
