// A stand-in for AutoCAD's .NET API: plain, in-memory types with only the members TALVOTO and its example call.
// AutoCAD itself can't run here; the example console does its part.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Runtime
{
    [AttributeUsage(AttributeTargets.Method)]
    public class LispFunctionAttribute : Attribute
    {
        public LispFunctionAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    public enum LispDataType
    {
        None = 5000, Double = 5001, Point2d = 5002, Int16 = 5003, Angle = 5004, Text = 5005, ObjectId = 5006,
        SelectionSet = 5007, Orientation = 5008, Point3d = 5009, Int32 = 5010, Void = 5014, ListBegin = 5016,
        ListEnd = 5017, DottedPair = 5018, Nil = 5019, T_atom = 5021
    }

    public class Exception : System.Exception
    {
        public Exception(string message) : base(message) { }
    }
}

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public Vector3d GetVectorTo(Point3d point) => new Vector3d(point.X - X, point.Y - Y, point.Z - Z);

        public double DistanceTo(Point3d point)
        {
            Vector3d v = GetVectorTo(point);
            return Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
        }

        public Point3d TransformBy(Matrix3d m) => new Point3d(
            m[0, 0] * X + m[0, 1] * Y + m[0, 2] * Z + m[0, 3],
            m[1, 0] * X + m[1, 1] * Y + m[1, 2] * Z + m[1, 3],
            m[2, 0] * X + m[2, 1] * Y + m[2, 2] * Z + m[2, 3]);
    }

    public struct Matrix3d
    {
        readonly double[,] elements;

        public Matrix3d(double[,] elements) { this.elements = elements; }

        public static Matrix3d Identity => new Matrix3d(new double[,] { { 1, 0, 0, 0 }, { 0, 1, 0, 0 }, { 0, 0, 1, 0 }, { 0, 0, 0, 1 } });

        public double this[int row, int column] => elements[row, column];
    }

    public class IntegerCollection : List<int> { }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;

    public enum TransientDrawingMode { DirectShortTerm, DirectTopmost, Highlight, Main, Contrast }

    // Keeps the transients that would be drawn; nothing is rendered here.
    public class TransientManager
    {
        public static TransientManager CurrentTransientManager { get; } = new TransientManager();

        readonly List<DBObject> transients = new List<DBObject>();

        /// <summary>
        /// The mode, sub-mode and viewport numbers are ignored and the call always returns true,
        /// unlike AutoCAD, which draws the object in that mode on those viewports.
        /// </summary>
        public bool AddTransient(DBObject drawable, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers)
        {
            transients.Add(drawable);
            return true;
        }

        public bool EraseTransient(DBObject drawable, IntegerCollection viewportNumbers) => transients.Remove(drawable);
    }
}
