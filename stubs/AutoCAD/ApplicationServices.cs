// Stand-in for the CAD program's Autodesk.AutoCAD.ApplicationServices API: only the members that
// the plug-in and the example call. The console is its command line.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager
        {
            get { return Core.Application.DocumentManager; }
        }

        // The message goes to the command line, so that no box stops a run.
        public static void ShowAlertDialog(string message)
        {
            Console.WriteLine(message);
        }

        public static DialogResult ShowModalDialog(Form formToShow)
        {
            return formToShow.ShowDialog();
        }
    }

    // The open drawings.
    public class DocumentCollection : IEnumerable
    {
        private readonly List<Document> _documents = new List<Document>();

        public Document MdiActiveDocument { get; private set; }

        // Opens a drawing file and makes it the active document.
        public Document Open(string fileName)
        {
            Database db = new Database(false, true);
            db.ReadDwgFile(fileName, FileShare.ReadWrite, false, "");
            MdiActiveDocument = new Document(Path.GetFullPath(fileName), db);
            _documents.Add(MdiActiveDocument);
            return MdiActiveDocument;
        }

        public IEnumerator GetEnumerator()
        {
            return _documents.GetEnumerator();
        }
    }

    public class Document
    {
        internal Document(string name, Database database)
        {
            Name = name;
            Database = database;
        }

        // The drawing's full path.
        public string Name { get; }

        public Database Database { get; }

        public DocumentLock LockDocument()
        {
            return new DocumentLock();
        }
    }

    // The stand-in runs one command at a time, so a lock has nothing to hold.
    public sealed class DocumentLock : IDisposable
    {
        internal DocumentLock()
        {
        }

        public void Dispose()
        {
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        // Runs a LISP function. The stand-in defines none, so every call returns nothing.
        public static ResultBuffer Invoke(ResultBuffer args)
        {
            return null;
        }
    }
}
