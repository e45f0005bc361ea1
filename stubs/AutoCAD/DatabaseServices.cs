// A stand-in for AutoCAD's .NET API: a drawing database kept in memory, with the subset of DXF that TALVOTO's jobs need.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct TypedValue
    {
        public TypedValue(int typeCode, object value = null) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
    }

    public class ResultBuffer : List<TypedValue>
    {
        public ResultBuffer(params TypedValue[] values) : base(values) { }
        public TypedValue[] AsArray() => ToArray();
    }

    public enum OpenMode { ForRead, ForWrite, ForNotify }

    public struct ObjectId
    {
        static long next = 0x7ff7a0c0;

        internal ObjectId(DBObject obj) { Object = obj; OldIdPtr = new IntPtr(next += 0x10); }
        internal DBObject Object { get; }
        public IntPtr OldIdPtr { get; }
        public bool IsEffectivelyErased => Object == null;
    }

    public class ObjectIdCollection : List<ObjectId> { }

    public class DBObject : IDisposable
    {
        public DBObject() { ObjectId = new ObjectId(this); }
        public ObjectId ObjectId { get; }
        public void Dispose() { }
    }

    public class DBObjectCollection : List<DBObject> { }

    public class Entity : DBObject
    {
        public int ColorIndex { get; set; }
    }

    public class Circle : Entity
    {
        /// <summary>
        /// The arguments are ignored in this stub, so the circle keeps no center, normal or radius,
        /// unlike AutoCAD's Circle, which stores them.
        /// </summary>
        public Circle(Point3d center, Vector3d normal, double radius) { }
    }

    public class ViewTableRecord : DBObject
    {
        public Vector3d ViewDirection { get; set; } = new Vector3d(0, 0, 1);
    }

    public class BlockTableRecord : DBObject
    {
        readonly int flags; // DXF group 70: 1 anonymous, 4 external reference

        public BlockTableRecord(string name, int flags) { Name = name; this.flags = flags; }
        public string Name { get; }
        public bool IsAnonymous => (flags & 1) != 0;
        public bool IsFromExternalReference => (flags & 4) != 0;
        public bool IsLayout => Name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase) || Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Always false in this stub, while AutoCAD reports true for a dynamic block definition.
        /// </summary>
        public bool IsDynamicBlock => false;
        internal ObjectIdCollection References { get; } = new ObjectIdCollection();

        /// <summary>
        /// Both arguments are ignored here.
        /// </summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity) => References;
        public ObjectIdCollection GetAnonymousBlockIds() => new ObjectIdCollection();
    }

    public class BlockTable : DBObject, IEnumerable<ObjectId>
    {
        internal List<BlockTableRecord> Records { get; } = new List<BlockTableRecord>();

        internal BlockTableRecord Find(string name) => Records.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        public bool Has(string name) => Find(name) != null;
        public ObjectId this[string name] => Find(name).ObjectId;
        public IEnumerator<ObjectId> GetEnumerator() => Records.Select(r => r.ObjectId).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DatabaseSummaryInfo
    {
        internal DatabaseSummaryInfo(OrderedDictionary customProperties) { Table = customProperties; }
        internal OrderedDictionary Table { get; }
        public IDictionaryEnumerator CustomProperties => Table.GetEnumerator();
    }

    public class DatabaseSummaryInfoBuilder
    {
        readonly OrderedDictionary table = new OrderedDictionary();

        public DatabaseSummaryInfoBuilder(DatabaseSummaryInfo info)
        {
            foreach (DictionaryEntry entry in info.Table) table.Add(entry.Key, entry.Value);
        }

        public IDictionary CustomPropertyTable => table;
        public DatabaseSummaryInfo ToDatabaseSummaryInfo() => new DatabaseSummaryInfo(table);
    }

    public class Transaction : IDisposable
    {
        public DBObject GetObject(ObjectId id, OpenMode mode) => id.Object ?? throw new Runtime.Exception("eNullObjectId");
        /// <summary>
        /// Commit and Dispose do nothing in this stub, whereas in AutoCAD disposing a transaction
        /// that was not committed aborts its changes.
        /// </summary>
        public void Commit() { }
        public void Dispose() { }
    }

    public class OpenCloseTransaction : Transaction { }

    public class TransactionManager
    {
        public Transaction StartTransaction() => new Transaction();
        public OpenCloseTransaction StartOpenCloseTransaction() => new OpenCloseTransaction();
    }

    public class Database
    {
        readonly BlockTable blockTable = new BlockTable();

        public Database()
        {
            blockTable.Records.Add(new BlockTableRecord("*Model_Space", 0));
            blockTable.Records.Add(new BlockTableRecord("*Paper_Space", 0));
        }

        public ObjectId BlockTableId => blockTable.ObjectId;
        public TransactionManager TransactionManager { get; } = new TransactionManager();
        public DatabaseSummaryInfo SummaryInfo { get; set; } = new DatabaseSummaryInfo(new OrderedDictionary());

        // Reads custom properties from the HEADER, BLOCK definitions (name 2, flags 70) and INSERTs (name 2).
        public void DxfIn(string fileName, string logFilename)
        {
            // The log file name is ignored here, and only the groups named above are read, while
            // AutoCAD loads the whole drawing from the DXF file.
            string[] lines = File.ReadAllLines(fileName);
            var inserts = new List<string>();
            string type = null, name = null, tag = null;
            int flags = 0;
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                string code = lines[i].Trim(), value = lines[i + 1].Trim();
                if (code == "0" || code == "9")
                {
                    if (type == "BLOCK" && !blockTable.Has(name)) blockTable.Records.Add(new BlockTableRecord(name, flags));
                    if (type == "INSERT") inserts.Add(name);
                    type = value;
                    name = null;
                    flags = 0;
                }
                else if (code == "2") name = value;
                else if (code == "70") flags = int.Parse(value);
                else if (code == "1" && type == "$CUSTOMPROPERTYTAG") tag = value;
                else if (code == "1" && type == "$CUSTOMPROPERTY") SummaryInfo.Table[tag] = value;
            }
            foreach (string insert in inserts) blockTable.Find(insert)?.References.Add(new Entity().ObjectId);
        }
    }
}
