/*
 * Fetches web content for AutoLISP: talvoto-web-get returns a URL's response body as a string, and
 * talvoto-web-get-2file saves it to a file whose path is first checked with Util. Both check the
 * argument count and types, limit the URL to 2000 characters and return errors through
 * Acad.PromptError. The text fetch runs GetAsyncText on the thread pool and blocks until it
 * finishes, so the LISP call returns only once the whole body is read.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using System;
using System.Threading.Tasks;
using System.Net;
using System.IO;
using Autodesk.AutoCAD.Runtime;

namespace TALVOTO
{
    public class Web
    {
        [LispFunction("talvoto-web-get")]
        public static object Web_Get(ResultBuffer resbuf) // talvoto-web-get
        {
            string errfmt = "(talvoto-web-get url)";
            if (resbuf == null) return Acad.PromptError(errfmt + ": too few arguments ");
            TypedValue[] vals = resbuf.AsArray();
            if (vals.Length != 1) return Acad.PromptError(errfmt + ": too many arguments ");
            if (vals[0].TypeCode != (int)LispDataType.Text)
            {
                object argValue = (vals[0].TypeCode == (short)LispDataType.Nil) ? "nil" : vals[0].Value;
                return Acad.PromptError(errfmt + $": bad argument type: stringp {argValue} ");
            }
            string uri = (string)vals[0].Value;
            if (uri.Length > 2000) return Acad.PromptError(errfmt + ": url 2000 chr max ");
            try
            {
                // Waiting on Result blocks the calling thread until the request ends; failures
                // come back wrapped in an AggregateException, so that wrapper's message is what
                // gets reported.
                Task<string> task = Task.Run(async () => await GetAsyncText(uri));
                return task.Result;
            }
            catch (System.Exception ex) { return Acad.PromptError(errfmt + ": " + ex.Message + " "); }
        }

        [LispFunction("talvoto-web-get-2file")]
        public static object Web_Get_2File(ResultBuffer resbuf) // talvoto-web-get-2file
        {
            string errfmt = "(talvoto-web-get-2file url filename)";
            if (resbuf == null) return Acad.PromptError(errfmt + ": too few arguments ");
            TypedValue[] vals = resbuf.AsArray();
            if (vals.Length < 2) return Acad.PromptError(errfmt + ": too few arguments ");
            if (vals.Length > 2) return Acad.PromptError(errfmt + ": too many arguments ");
            if (vals[0].TypeCode != (int)LispDataType.Text)
            {
                object argValue = (vals[0].TypeCode == (short)LispDataType.Nil) ? "nil" : vals[0].Value;
                Acad.PromptError(errfmt + $": bad argument type: stringp {argValue} ");
                return null;
            }
            if (vals[1].TypeCode != (int)LispDataType.Text)
            {
                object argValue = (vals[1].TypeCode == (short)LispDataType.Nil) ? "nil" : vals[1].Value;
                return Acad.PromptError(errfmt + $": bad argument type: stringp {argValue} ");
            }
            string uri = (string)vals[0].Value;
            string filename = (string)vals[1].Value;
            // The filename must be an absolute, already normalized path whose folder exists;
            // DownloadFile then creates or overwrites the file itself.
            if (!Util.ValidFullPath(filename) || !Util.ValidDestination(filename))
            {
                return Acad.PromptError(errfmt + ": invalid path ");
            }
            if (uri.Length > 2000) return Acad.PromptError(errfmt + ": url 2000 chr max ");
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(uri, filename);
                    client.Dispose();
                    // On success the saved path is handed back to LISP.
                    return filename;
                }
            }
            catch (System.Exception ex) { return Acad.PromptError(errfmt + ": " + ex.Message + " "); }
        }

        /// <summary>
        /// Issues a GET and reads the whole body as text; error status codes make GetResponseAsync
        /// throw a WebException, which reaches the caller's catch.
        /// </summary>
        public static async Task<string> GetAsyncText(string uri)
        {
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(uri);
            // Gzip and deflate bodies are unpacked by the response before the reader sees them.
            request.AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip;
            using (var response = (HttpWebResponse)await request.GetResponseAsync())
            using (var stream = response.GetResponseStream())
            using (var reader = new StreamReader(stream))
            {
                // StreamReader decodes as UTF-8 unless a byte order mark says otherwise; the
                // response's charset header is not consulted.
                return await reader.ReadToEndAsync();
            }
        }
    }

}
