/*
 * Shows the bundled CHM help for the TalvoTo AutoLISP functions. When no copy exists in the
 * current working directory, it first writes the file there from the embedded resources.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace TALVOTO
{
    public class Supp
    {
        [LispFunction("talvoto-help")]
        public static void HelpFile(ResultBuffer resbuf) // talvoto-help
        {
            string errfmt = "(talvoto-help)";
            // Any argument is rejected with an error, and the help is not shown.
            if (resbuf != null) { Acad.PromptError(errfmt + ": no arguments allowed "); }
            else
            {
                string fncpath = Path.Combine(Directory.GetCurrentDirectory(), "TalvoTo Functions Help.chm");
                try
                {
                    if (!File.Exists(fncpath))
                    {
                        byte[] fncres = Properties.Resources.TalvoTo_Functions_Help;
                        // The relative file name resolves against the same current directory as
                        // fncpath, so the copy written here is the one opened below.
                        using (FileStream fncstr = new FileStream("TalvoTo Functions Help.chm", FileMode.Create))
                        {
                            fncstr.Write(fncres, 0, fncres.Count());
                            fncstr.Flush();
                        }
                    }
                }
                catch
                {
                }
                // Write failures are swallowed above, so ShowHelp is still called whether or not
                // the file could be created.
                Help.ShowHelp(Form.ActiveForm, fncpath);
            }
        }
    }
}
