/*
 * Runs AutoLISP calls through the Session base class and checks the printed result for each
 * function. The functions covered turn JSON and XML text into association lists, fetch a URL as a
 * string or into a file, and write a help file and open it in a viewer. Each check compares what
 * the call wrote on the command line followed by its result. The web test serves requests from a
 * local HttpListener on a background task. The help test points the viewer variable at a script
 * that records its arguments.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    public class ParseWebHelpTests : Session
    {
        [Fact]
        public void JsonObjectsBecomeAssociationLists()
        {
            // The expected output shows null and false both becoming nil, so ("n") is a pair whose
            // cdr is nil. 12345678901 is beyond the 32-bit int range and comes back as a string,
            // while 1e30 comes back as nil.
            Assert.Equal("((\"a\" . 1) (\"b\" 1 2.5 \"x\" nil T nil) (\"c\" (\"d\" . T) (\"e\" (\"f\" . \"g\"))) (\"n\") (\"no\") (\"big\" . \"12345678901\") (\"huge\") (\"r\" . 0.5))",
                Run(@"(talvoto-parse-json2lisp ""{\""a\"": 1, \""b\"": [1, 2.5, \""x\"", null, true, false], \""c\"": {\""d\"": true, \""e\"": {\""f\"": \""g\""}}, \""n\"": null, \""no\"": false, \""big\"": 12345678901, \""huge\"": 1e30, \""r\"": 0.5}"")"));
            Assert.Equal("(((\"a\" . 1)) ((\"b\" (\"c\" . 2) (\"d\" 1 (2 3)))))",
                Run(@"(talvoto-parse-json2lisp ""[{\""a\"": 1}, {\""b\"": {\""c\"": 2, \""d\"": [1, [2, 3]]}}]"")"));
        }

        [Fact]
        public void JsonErrorsAreReported()
        {
            // Every error message ends with nil, the call's result, which Run appends after the
            // message the call wrote.
            Assert.Equal("\nTALVOTO error: (talvoto-parse-json2lisp json): bad argument type: stringp 1 nil", Run("(talvoto-parse-json2lisp 1)"));
            Assert.Equal("\nTALVOTO error: (talvoto-parse-json2lisp json): too few arguments nil", Run("(talvoto-parse-json2lisp)"));
            // An empty object is valid JSON but gives no pairs, so it is reported apart from text
            // that fails to parse.
            Assert.Equal("\nTALVOTO error: (talvoto-parse-json2lisp json): no JSON objects found nil", Run("(talvoto-parse-json2lisp \"{}\")"));
            Assert.Equal("\nTALVOTO error: (talvoto-parse-json2lisp json): Invalid JSON string nil", Run("(talvoto-parse-json2lisp \"x\")"));
        }

        [Fact]
        public void XmlBecomesAnAssociationList()
        {
            // The repeated <a> elements are gathered under one key. The attribute gets an @ prefix
            // and the element's text goes under #text.
            Assert.Equal("((\"r\" (\"a\" \"1\" \"2\") (\"b\" (\"@x\" . \"y\") (\"#text\" . \"t\"))))",
                Run(@"(talvoto-parse-xml2lisp ""<r><a>1</a><a>2</a><b x=\""y\"">t</b></r>"")"));
            // Only the prefix is checked, since the text after it comes from the XML parser.
            Assert.StartsWith("\nTALVOTO error: (talvoto-parse-xml2lisp xml): ", Run("(talvoto-parse-xml2lisp \"<r>\")"));
            Assert.Equal("\nTALVOTO error: (talvoto-parse-xml2lisp xml): bad argument type: stringp nil nil", Run("(talvoto-parse-xml2lisp nil)"));
        }

        [Fact]
        public void WebGetReadsTextAndWritesFiles()
        {
            var listener = new HttpListener();
            int port = new Random().Next(20000, 40000);
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // Every request gets "hello " plus its path as the body, so each response shows which
            // URL was fetched.
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = listener.GetContext();
                    byte[] body = Encoding.UTF8.GetBytes("hello " + context.Request.Url.AbsolutePath);
                    context.Response.StatusCode = context.Request.Url.AbsolutePath == "/missing" ? 404 : 200;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            try
            {
                string url = $"http://127.0.0.1:{port}/file.txt";
                Assert.Equal("\"hello /file.txt\"", Run($"(talvoto-web-get \"{url}\")"));
                Assert.Contains("(404)", Run($"(talvoto-web-get \"http://127.0.0.1:{port}/missing\")"));

                string file = Path.Combine(NewFolder(), "out.txt");
                Assert.Equal($"\"{file}\"", Run($"(talvoto-web-get-2file \"{url}\" \"{file}\")"));
                Assert.Equal("hello /file.txt", File.ReadAllText(file));
                // A relative file name and a path inside a folder that does not exist both give
                // the same invalid path error.
                Assert.Equal("\nTALVOTO error: (talvoto-web-get-2file url filename): invalid path nil", Run($"(talvoto-web-get-2file \"{url}\" \"out.txt\")"));
                Assert.Equal("\nTALVOTO error: (talvoto-web-get-2file url filename): invalid path nil", Run($"(talvoto-web-get-2file \"{url}\" \"/no/such/folder/out.txt\")"));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void HelpWritesTheChmAndStartsTheViewer()
        {
            string folder = NewFolder(), viewer = Path.Combine(folder, "viewer.sh"), shown = Path.Combine(folder, "shown.txt");
            File.WriteAllText(viewer, $"#!/bin/sh\necho \"$@\" > '{shown}'\n");
            System.Diagnostics.Process.Start("chmod", $"+x \"{viewer}\"").WaitForExit();
            Environment.SetEnvironmentVariable("MONO_HELP_VIEWER", viewer);
            string before = Directory.GetCurrentDirectory();
            // The test then looks for the help file in this folder. The old directory is restored
            // in finally so later tests are not affected.
            Directory.SetCurrentDirectory(folder);
            try
            {
                Assert.Equal("nil", Run("(talvoto-help)"));
            }
            finally
            {
                Directory.SetCurrentDirectory(before);
            }
            string chm = Path.Combine(folder, "TalvoTo Functions Help.chm");
            Assert.Equal("ITSF", File.ReadAllText(chm).Substring(0, 4));
            // The viewer may finish after the call returns, so this polls for up to 100 × 100 ms,
            // or ten seconds.
            for (int i = 0; i < 100 && !File.Exists(shown); i++) Thread.Sleep(100);
            Assert.Contains(chm, File.ReadAllText(shown));
            Assert.Equal("\nTALVOTO error: (talvoto-help): no arguments allowed nil", Run("(talvoto-help 1)"));
        }
    }
}
