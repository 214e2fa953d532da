// Stand-in for the CAD program's Autodesk.AutoCAD.LayerManager API: only the members that the
// plug-in calls.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.LayerManager
{
    // A drawing's layer filters, under a root that is not listed itself.
    public class LayerFilterTree
    {
        public LayerFilter Root { get; } = new LayerFilter();
    }

    public class LayerFilter
    {
        public string Name { get; set; }

        public string FilterExpression { get; set; }

        // True for an ID filter (a layer group); set when a drawing is read.
        public bool IsIdFilter { get; internal set; }

        public LayerFilterCollection NestedFilters { get; } = new LayerFilterCollection();
    }

    public class LayerFilterCollection : IEnumerable<LayerFilter>
    {
        private readonly List<LayerFilter> _filters = new List<LayerFilter>();

        public int Count
        {
            get { return _filters.Count; }
        }

        public void Add(LayerFilter filter)
        {
            _filters.Add(filter);
        }

        public IEnumerator<LayerFilter> GetEnumerator()
        {
            return _filters.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
