// Stand-in for the CAD program's Autodesk.AutoCAD.DatabaseServices API: only the members that the
// plug-in and the example call. A drawing file is the stand-in's own XML, not DWG (see README.md).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.LayerManager;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum DwgVersion
    {
        Current
    }

    public enum DuplicateRecordCloning
    {
        Replace
    }

    public enum OpenMode
    {
        ForRead
    }

    // Points at an object of a drawing.
    public struct ObjectId
    {
        internal ObjectId(DBObject obj)
        {
            Object = obj;
        }

        internal DBObject Object { get; }
    }

    public abstract class DBObject
    {
        public ObjectId ObjectId
        {
            get { return new ObjectId(this); }
        }
    }

    // A saved UCS.
    public class UcsTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    // The saved UCS of a drawing, in table order; enumerates their ObjectIds.
    public class UcsTable : DBObject, IEnumerable
    {
        internal readonly List<UcsTableRecord> Records = new List<UcsTableRecord>();

        public IEnumerator GetEnumerator()
        {
            return Records.Select(r => r.ObjectId).GetEnumerator();
        }
    }

    public class ObjectIdCollection
    {
        internal readonly ObjectId[] Ids;

        public ObjectIdCollection(ObjectId[] ids)
        {
            Ids = ids;
        }

        public int Count
        {
            get { return Ids.Length; }
        }
    }

    public class IdMapping
    {
    }

    // Changes are made at once in the stand-in, so a transaction has nothing to commit or undo.
    public class Transaction : IDisposable
    {
        private readonly TransactionManager _manager;

        internal Transaction(TransactionManager manager)
        {
            _manager = manager;
        }

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            return id.Object;
        }

        public void Commit()
        {
        }

        public void Dispose()
        {
            _manager.TopTransaction = null;
        }
    }

    public class TransactionManager
    {
        public Transaction TopTransaction { get; internal set; }

        public Transaction StartTransaction()
        {
            TopTransaction = new Transaction(this);
            return TopTransaction;
        }
    }

    public static class HostApplicationServices
    {
        // The database of the active document.
        public static Database WorkingDatabase
        {
            get { return Application.DocumentManager.MdiActiveDocument?.Database; }
        }
    }

    // Holds the values passed to and from LISP.
    public class ResultBuffer
    {
        private readonly List<TypedValue> _values = new List<TypedValue>();

        public void Add(TypedValue value)
        {
            _values.Add(value);
        }

        public TypedValue[] AsArray()
        {
            return _values.ToArray();
        }
    }

    // A value with its type code; nothing in the stand-in reads the value itself.
    public struct TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
            TypeCode = typeCode;
        }

        public int TypeCode { get; }
    }

    // A drawing: its layer filters and its saved UCS, read from and saved to a file.
    public class Database : IDisposable
    {
        private readonly UcsTable _ucsTable = new UcsTable();

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            LayerFilters = new LayerFilterTree();
        }

        public LayerFilterTree LayerFilters { get; set; }

        public ObjectId UcsTableId
        {
            get { return _ucsTable.ObjectId; }
        }

        public TransactionManager TransactionManager { get; } = new TransactionManager();

        // Loads a drawing file; throws when it can't be read.
        public void ReadDwgFile(string fileName, FileShare fileSharing, bool allowCPConversion, string password)
        {
            XElement drawing = XDocument.Load(fileName).Root;
            ReadFilters(drawing, LayerFilters.Root);
            foreach (XElement ucs in drawing.Elements("ucs"))
            {
                _ucsTable.Records.Add(new UcsTableRecord { Name = (string)ucs.Attribute("name") });
            }
        }

        private static void ReadFilters(XElement element, LayerFilter parent)
        {
            foreach (XElement child in element.Elements("filter"))
            {
                LayerFilter filter = new LayerFilter();
                filter.Name = (string)child.Attribute("name");
                filter.FilterExpression = (string)child.Attribute("expression");
                filter.IsIdFilter = (bool?)child.Attribute("idFilter") == true;
                parent.NestedFilters.Add(filter);
                ReadFilters(child, filter);
            }
        }

        // The file is read whole at once, so no input is left open.
        public void CloseInput(bool closeFile)
        {
        }

        public void SaveAs(string fileName, DwgVersion version)
        {
            new XDocument(new XElement("drawing",
                WriteFilters(LayerFilters.Root),
                _ucsTable.Records.Select(r => new XElement("ucs", new XAttribute("name", r.Name)))))
                .Save(fileName);
        }

        private static IEnumerable<XElement> WriteFilters(LayerFilter parent)
        {
            return parent.NestedFilters.Select(f => new XElement("filter",
                new XAttribute("name", f.Name),
                new XAttribute("expression", f.FilterExpression ?? ""),
                new XAttribute("idFilter", f.IsIdFilter),
                WriteFilters(f)));
        }

        // Copies the UCS records into the owner table; a record of the same name there is replaced.
        public void WblockCloneObjects(
            ObjectIdCollection identifiers,
            ObjectId id,
            IdMapping mapping,
            DuplicateRecordCloning cloning,
            bool deferTranslation)
        {
            UcsTable table = (UcsTable)id.Object;
            foreach (ObjectId sourceId in identifiers.Ids)
            {
                string name = ((UcsTableRecord)sourceId.Object).Name;
                table.Records.RemoveAll(r => r.Name == name);
                table.Records.Add(new UcsTableRecord { Name = name });
            }
        }

        public void Dispose()
        {
        }
    }
}
