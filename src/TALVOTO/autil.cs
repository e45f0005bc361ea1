/*
 * Path checks used before a downloaded file is written.
 */
using AcMgd = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.IO;

namespace TALVOTO
{
    public class Util
    {
        public static bool ValidFullPath(string str) // is the full path valid
        {
            try
            {
                // A rooted path passes only if GetFullPath leaves it unchanged apart from case,
                // e.g. C:\a\..\b.txt becomes C:\b.txt and fails; paths that make these calls throw
                // give false.
                return Path.IsPathRooted(str) && str.ToUpper() == Path.GetFullPath(str).ToUpper();
            }
            catch
            {
                return false;
            }
        }
        public static bool ValidDestination(string str) // is the destination valid
        {
            try
            {
                // GetDirectoryName returns null for a root such as C:\, and Directory.Exists(null)
                // is false.
                return Directory.Exists(Path.GetDirectoryName(str));
            }
            catch
            {
                return false;
            }
        }
    }
}
