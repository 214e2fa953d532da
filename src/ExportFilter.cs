/*
 * Lets the user choose layer filters from the active drawing and copy them into other databases.
 * ExpFilter fills a checkbox tree with the drawing's non-ID filters and records each filter's
 * expression by name in _layerFilters. If the dialog closes with OK, DoExport is handed to a
 * BatchForm, which calls it with a target Database. DoExport collects every filter name already in
 * the target, then AddFilters adds each checked node the target lacks under its matching parent.
 * ExpFilter must run before DoExport or the double-click handler, since both read _layerFilters.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.LayerManager;
using Autodesk.AutoCAD.Runtime;
using System.Linq;
using System.Windows.Forms;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace LayerFilterImportExport
{
    public class ExportFilter : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Dictionary<string, string> _layerFilters;

        public ExportFilter()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Keeps checks consistent with nesting. Unchecking a node unchecks its direct children,
        /// and each of those assignments raises AfterCheck again, so the whole subtree ends up
        /// unchecked. Checking a node checks its parent in the same way, up to the root. Checking a
        /// parent does not check its children.
        /// </summary>
        private void trvFilters_AfterCheck(object sender, TreeViewEventArgs e)
        {
            TreeNode trvNode = e.Node;
            if (trvNode.Checked == false)
            {
                if (trvNode.FirstNode != null)
                {
                    foreach (TreeNode node in trvNode.Nodes)
                    {
                        node.Checked = false; 
                    }
                }                
            }
            else
            {
                if (trvNode.Parent != null)
                {
                    trvNode.Parent.Checked = true;
                }
            }
        }

        /// <summary>
        /// Expands the tree and shows the selected node's filter expression, looked up in
        /// _layerFilters by the node's text.
        /// </summary>
        private void trvFilters_DoubleClick(object sender, EventArgs e)
        {
                trvFilters.ExpandAll();
                if (trvFilters.SelectedNode == null)
                {
                    return;
                }
                string key = trvFilters.SelectedNode.Text;
                Application.ShowAlertDialog(
                    "Expression du filtre :\n\n" + _layerFilters[key]);
            
        }

        // Export checked layer filters to the given database.
        private void DoExport(Database db)
        {
            LayerFilterTree lft = db.LayerFilters;
            // Holds the names of filters already in the target at any depth, so a checked filter
            // whose name exists anywhere there is not added.
            var names = new List<string>();
            GetFilterNames(lft.Root, names);
            AddFilters(db, lft, lft.Root, trvFilters.Nodes, names);
        }

        // Add layer filters.
        private void AddFilters(
            Database db, 
            LayerFilterTree lft, 
            LayerFilter layerFilter,
            TreeNodeCollection tnc,
            List<string> names
            )
        {
            LayerFilterCollection lfc = layerFilter.NestedFilters;
            for(int i = 0; i < tnc.Count; i++)
            {
                TreeNode tn = tnc[i];
                string key = tn.Text;
                // A node that is unchecked or already named in the target is skipped together with
                // its whole subtree, because recursion happens only inside this branch. For
                // example, a checked A with a checked child B, where the target already has A,
                // exports neither. names is not extended with the filters added here.
                if (tn.Checked && !names.Contains(key))
                {
                    LayerFilter lFltr = new LayerFilter();
                    lFltr.Name = key;
                    lFltr.FilterExpression = _layerFilters[key];
                    lfc.Add(lFltr);
                    // The tree is assigned back to the database after each addition, before
                    // children are added under the new filter.
                    db.LayerFilters = lft;
                    if (tn.FirstNode != null)
                    {
                        AddFilters(db, lft, lFltr, tn.Nodes, names);
                    }
                }                
            }            
        }

        // Get names of existing filters.
        private void GetFilterNames(LayerFilter layerFilter, List<string> names)
        {     
            // Depth-first: the name of every nested filter is added, including ID filters.
            foreach (LayerFilter lf in layerFilter.NestedFilters)
            {
                names.Add(lf.Name);
                GetFilterNames(lf, names);
            }
        }
   
        // Get nested filters.
        private void GetNested(LayerFilter layFltr, TreeNode node)
        {
            foreach (LayerFilter lf in layFltr.NestedFilters)
            {
                string name = lf.Name;
                // ID filters and everything under them are left out. Each other filter becomes a
                // checked node, and its expression is recorded under its name.
                if (!lf.IsIdFilter)
                {
                    TreeNode tn = node.Nodes.Add(name);
                    tn.Checked = true;
                    _layerFilters[name] = lf.FilterExpression;
                    GetNested(lf, tn);
                }
            }
        }

        [CommandMethod("CN_EXPORTFILTER")]
        public void ExpFilter()
        {
            if (!Extensions.IsActive())
            {
                return;
            }

            // These names are excluded only at the root level; nested filters go through GetNested
            // without this check.
            var systemLayers = new List<string>()
                { "Tous les calques utilisés", "Nouveaux calques non rapprochés", 
                    "Remplacements de fenêtre" };

            Database db = Application.DocumentManager.MdiActiveDocument.Database;
            LayerFilterTree lft = db.LayerFilters;
            LayerFilterCollection lfc = lft.Root.NestedFilters;

            // The tree and the dictionary are rebuilt on each run, and every listed filter starts
            // checked.
            trvFilters.Nodes.Clear();
            _layerFilters = new Dictionary<string, string>();
            foreach (LayerFilter lf in lfc)
            {
                string name = lf.Name;
                if (!lf.IsIdFilter && !systemLayers.Contains(name))
                {
                    TreeNode tn = trvFilters.Nodes.Add(name);
                    tn.Checked = true;
                    _layerFilters[name] = lf.FilterExpression;
                    GetNested(lf, tn);
                }
            }
            trvFilters.ExpandAll();
            // The export runs only when the dialog closes with OK, and DoExport is passed to
            // BatchForm rather than called here.
            if (Application.ShowModalDialog(this) == DialogResult.OK)
            {
                BatchForm batchForm = new BatchForm(DoExport);
                batchForm.Text = "Export filtres de calques";
                Application.ShowModalDialog(batchForm);
            }
        }

        #region Form designer code

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// btnOk returns DialogResult.OK and is the AcceptButton, so clicking it or pressing Enter
        /// gives the result ExpFilter tests.
        /// </summary>
        private void InitializeComponent()
        {
            this.trvFilters = new System.Windows.Forms.TreeView();
            this.lblFilter = new System.Windows.Forms.Label();
            this.btnOk = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // trvFilters
            // 
            this.trvFilters.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.trvFilters.CheckBoxes = true;
            this.trvFilters.Location = new System.Drawing.Point(15, 25);
            this.trvFilters.Name = "trvFilters";
            this.trvFilters.Size = new System.Drawing.Size(257, 86);
            this.trvFilters.TabIndex = 21;
            this.trvFilters.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.trvFilters_AfterCheck);
            this.trvFilters.DoubleClick += new System.EventHandler(this.trvFilters_DoubleClick);
            // 
            // lblFilter
            // 
            this.lblFilter.AutoSize = true;
            this.lblFilter.Location = new System.Drawing.Point(12, 9);
            this.lblFilter.Name = "lblFilter";
            this.lblFilter.Size = new System.Drawing.Size(103, 13);
            this.lblFilter.TabIndex = 19;
            this.lblFilter.Text = "Filtres des propriétés";
            // 
            // btnOk
            // 
            this.btnOk.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOk.Location = new System.Drawing.Point(105, 127);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(75, 23);
            this.btnOk.TabIndex = 16;
            this.btnOk.Text = "OK";
            this.btnOk.UseVisualStyleBackColor = true;
            // 
            // ExportFilter
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 162);
            this.Controls.Add(this.trvFilters);
            this.Controls.Add(this.lblFilter);
            this.Controls.Add(this.btnOk);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(300, 200);
            this.Name = "ExportFilter";
            this.AcceptButton = this.btnOk;
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Exporter filtres de calques";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.TreeView trvFilters;
        private System.Windows.Forms.Label lblFilter;
        private System.Windows.Forms.Button btnOk;

        #endregion
    }
}
