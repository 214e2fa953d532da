/*
 * AutoCAD helpers: one asks the active document's LISP environment whether a named function
 * answers true, the other lists saved UCS records through the caller's open transaction.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LayerFilterImportExport
{
    static internal class Extensions
    {
        public static bool IsActive()
        {
            using (Application.DocumentManager.MdiActiveDocument.LockDocument())
            {
                ResultBuffer rb = new ResultBuffer();
                rb.Add(new TypedValue((int)LispDataType.Text, "gc:validapp"));
                ResultBuffer result = Application.Invoke(rb);
                if (result == null) return false;
                // Only the first returned value counts, and it must be the T atom, so any other
                // value gives false.
                return result.AsArray()[0].TypeCode == (int)LispDataType.T_atom;
            }
        }

        // Get the saved UCS records, in table order, opened for read in the caller's transaction.
        public static UcsTableRecord[] GetUCSs(this Database db)
        {
            // Without an open transaction this is null and the GetObject call below throws.
            Transaction tr = db.TransactionManager.TopTransaction;
            UcsTable ucsTable = (UcsTable)tr.GetObject(db.UcsTableId, OpenMode.ForRead);
            // ToArray opens every record now, while this transaction is current, rather than when
            // the caller enumerates.
            return ucsTable.Cast<ObjectId>()
                .Select(id => (UcsTableRecord)tr.GetObject(id, OpenMode.ForRead))
                .ToArray();
        }
    }
}
