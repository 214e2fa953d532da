// Stand-in for the CAD program's Autodesk.AutoCAD.Runtime API: only the members that the plug-in
// and the example call.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    // Marks a method as a typed command; the host finds it by its name.
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; }
    }

    // Type codes of the values passed to and from LISP.
    public enum LispDataType
    {
        Text,
        T_atom
    }
}
