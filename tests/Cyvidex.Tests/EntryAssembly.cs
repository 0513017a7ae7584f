using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Reflection;
using Microsoft.CSharp;

namespace Cyvidex.Tests
{
    /// <summary>
    /// xunit leaves the test domain without an entry assembly; code that reads its name (the
    /// settings paths built from Assembly.GetEntryAssembly()) gets one by running an empty
    /// TestHost.exe, built once next to the tests, in this domain, and its TestHost.xml settings.
    /// </summary>
    public static class EntryAssembly
    {
        public static void Ensure()
        {
            if (Assembly.GetEntryAssembly() != null)
                return;
            string exe = Path.Combine(Path.GetDirectoryName(typeof(EntryAssembly).Assembly.Location), "TestHost.exe");
            if (!File.Exists(exe))
            {
                CompilerParameters options = new CompilerParameters();
                options.GenerateExecutable = true;
                options.OutputAssembly = exe;
                CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(options, "static class TestHost { static void Main() { } }");
                if (results.Errors.HasErrors)
                    throw new InvalidOperationException(results.Errors[0].ToString());
            }
            AppDomain.CurrentDomain.ExecuteAssembly(exe);
            // The settings the program's classes read under the entry assembly's name; written
            // before AppConfig first loads (and caches) the file. Tests set addresses with WriteValue.
            File.WriteAllText(Path.ChangeExtension(exe, ".xml"), "<TestHost><configuration><database><programs>programs.db</programs></database>" +
                "<channel><soapservice>http://127.0.0.1/</soapservice><connectionTest/></channel></configuration></TestHost>");
        }
    }
}
