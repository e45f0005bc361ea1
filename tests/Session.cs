using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Evaluates calls through the example, as AutoCAD would, with the command line's input and output on strings.
    public class Session
    {
        protected Example.Lisp Lisp = new Example.Lisp();

        // What the call writes on the command line, then its result as AutoLISP prints it.
        protected string Run(string call, string input = "")
        {
            var output = new StringWriter();
            // Console is process-wide, which is why the assembly turns off test parallelization.
            Console.SetIn(new StringReader(input));
            Console.SetOut(output);
            string result = Lisp.Eval(call);
            // Output comes first, so printed error text precedes the returned value.
            return output + result;
        }

        protected static string NewFolder()
        {
            // A GUID name keeps each call's folder apart from the others.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
