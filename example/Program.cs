using System;
using dotNET;

namespace Example
{
    // Does what a script host does: creates the Runner, compiles a class, runs one of its methods
    // and a line of PowerShell, and prints both results.
    public static class Program
    {
        public static void Main()
        {
            IRunner runner = new Runner();

            string code = "namespace Demo { public class Greeter { private string greeting;"
                + " public Greeter(string greeting) { this.greeting = greeting; }"
                + " public string Greet(string name, string times) { return this.greeting + \", \" + name + \" x\" + (int.Parse(times) * 2); } } }";
            Console.WriteLine(runner.CompileCode("CS", code) ?? "Compiled");
            Console.WriteLine(runner.RunString("Demo.Greeter", "Hello", "Greet", "World, 21"));

            Console.Write(runner.RunPSCodeString("param($Name) \"PowerShell says hello to $Name, \" + (6 * 7)", "Name=World"));
        }
    }
}
