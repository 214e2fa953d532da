using System;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.Colors;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LayerFilterImportExport
{
    static internal class Extensions
    {
        public static bool IsActive()
        {
            // The document lock is held for the whole call.
            using (Application.DocumentManager.MdiActiveDocument.LockDocument())
            {
                ResultBuffer rb = new ResultBuffer();
                // The first text value names the function to call; no arguments follow.
                rb.Add(new TypedValue((int)LispDataType.Text, "gc:validapp"));
                ResultBuffer result = Application.Invoke(rb);
                // A null result, such as when the function returns nothing, is treated as not
                // active.
                if (result == null) return false;
                // Only a T atom counts as active; nil or any other returned value reads as
                // inactive.
                return result.AsArray()[0].TypeCode == (int)LispDataType.T_atom;
            }
        }
    }
}
