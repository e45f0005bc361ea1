// A stand-in for AutoCAD's .NET API: the application, its documents and the command line, on the console.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Document
    {
        public Document(Database database) { Database = database; }
        public Database Database { get; }
        public Editor Editor { get; } = new Editor();
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; set; }
    }

    public class BeginQuitEventArgs : EventArgs { }

    // AcMgd's Application; the members TALVOTO calls live on Core.Application.
    public static class Application { }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        static readonly Dictionary<string, object> systemVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { ["ORTHOMODE"] = (short)0 };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static event EventHandler<BeginQuitEventArgs> BeginQuit;

        public static object GetSystemVariable(string name) => systemVariables[name];

        // Raises BeginQuit; an exception from a handler is reported, as AutoCAD reports it, and the quit goes on.
        public static void Quit()
        {
            foreach (EventHandler<BeginQuitEventArgs> handler in BeginQuit?.GetInvocationList() ?? new Delegate[0])
            {
                try { handler(null, new BeginQuitEventArgs()); }
                catch (System.Exception e) { Console.WriteLine("; error: " + e.GetType().FullName + ": " + e.Message); }
            }
        }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { OK, None, Cancel, Error }

    public class PromptPointOptions
    {
        public PromptPointOptions(string message) { Message = message; }
        public string Message { get; }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        public bool AllowNone { get; set; }
    }

    public class PromptPointResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value = default) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public Point3d Value { get; }
    }

    public class InputPointContext
    {
        internal InputPointContext(Point3d point) { RawPoint = ComputedPoint = point; }
        public Point3d RawPoint { get; }
        public Point3d ComputedPoint { get; }
    }

    public class PointMonitorEventArgs : EventArgs
    {
        internal PointMonitorEventArgs(Point3d point) { Context = new InputPointContext(point); }
        public InputPointContext Context { get; }
    }

    public delegate void PointMonitorEventHandler(object sender, PointMonitorEventArgs e);

    // The command line: messages go to the console, points are typed on the next input line.
    public class Editor
    {
        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

        public event PointMonitorEventHandler PointMonitor;

        /// <summary>
        /// This stub returns a new view looking along the Z axis each time, whereas AutoCAD returns
        /// the view now shown in the document.
        /// </summary>
        public ViewTableRecord GetCurrentView() => new ViewTableRecord();

        public void WriteMessage(string message, params object[] parameter) =>
            Console.Write(parameter.Length == 0 ? message : string.Format(message, parameter));

        // Reads "x,y" or "x,y,z"; an empty line is Enter, the end of input is Cancel.
        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            // BasePoint and UseBasePoint are ignored here, while AutoCAD draws a rubber-band line
            // from the base point as the point is picked.
            WriteMessage(options.Message);
            string line = Console.In.ReadLine();
            if (line == null) return new PromptPointResult(PromptStatus.Cancel);
            if (line.Trim() == "") return new PromptPointResult(options.AllowNone ? PromptStatus.None : PromptStatus.Error);
            double[] xyz = new double[3];
            string[] parts = line.Split(',');
            if (parts.Length < 2 || parts.Length > 3 || parts.Where((p, i) => !double.TryParse(p, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out xyz[i])).Any())
                return new PromptPointResult(PromptStatus.Error);
            var point = new Point3d(xyz[0], xyz[1], xyz[2]);
            PointMonitor?.Invoke(this, new PointMonitorEventArgs(point));
            return new PromptPointResult(PromptStatus.OK, point);
        }
    }
}
