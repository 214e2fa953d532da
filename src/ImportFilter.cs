/*
 * Imports layer filters into the current drawing from a .fltr XML file, a template or a drawing.
 * After a file is picked, its filters are loaded into a checkbox tree, skipping any name already
 * used by a top-level filter of the current drawing and, for drawings, ID filters. Each name's
 * expression is kept in _layerFilters. On Import, AddFilters adds the checked nodes under the
 * current tree's root, following the node nesting, and the extension of the imported file is saved
 * in the current user's registry. The constructor reads that extension back to put the same file
 * type first in the open dialog's list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.LayerManager;
using Autodesk.AutoCAD.Runtime;
using Microsoft.Win32;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace LayerFilterImportExport
{
    public class ImportFilter : Form
    {        
        /// <summary>
        /// Captured once, when the form object is created, and not re-read on each command or
        /// import.
        /// </summary>
        private Database _curDb = HostApplicationServices.WorkingDatabase;
        private System.ComponentModel.IContainer components = null;
        private Dictionary<string, string> _layerFilters;
        /// <summary>
        /// Top-level filter names of the current drawing, rebuilt on each file pick. Source filters
        /// with these names are skipped together with their children.
        /// </summary>
        private List<string> _names;
        private string _filterString;        
        /// <summary>
        /// Upper-case extension without the dot, for example "FLTR" for a .fltr file. It decides
        /// how the file is read and is the value btnOk_Click saves.
        /// </summary>
        private string _extension;

        public ImportFilter()
        {
            InitializeComponent();
            string ext = GetFileFormat();
            if (ext != null)
            {
                // The saved type's entry goes first in _filterString, and OpenFileDialog selects
                // the first entry by default. FLTR lists .fltr first, DWT lists .dwt first, and
                // DWG or any other value lists .dwg first.
                switch (ext)
                {
                    case "FLTR":
                        _filterString = "Filtre de calque (*.fltr)|*.fltr" + "|Gabarit (*.dwt)|*.dwt|Dessin (*.dwg*)|*.dwg";
                        break;
                    case "DWT":
                        _filterString = "Gabarit (*.dwt)|*.dwt|" + "Dessin (*.dwg*)|*.dwg|Filtre de calque (*.fltr)|*.fltr";
                        break;
                    default:
                        _filterString = "Dessin (*.dwg*)|*.dwg|" + "Gabarit (*.dwt)|*.dwt|Filtre de calque (*.fltr)|*.fltr";
                        break;
                }
            }
            else
            {
                _filterString = "Dessin (*.dwg*)|*.dwg|" + "Gabarit (*.dwt)|*.dwt|Filtre de calque (*.fltr)|*.fltr";
            }
        }

        // Browse for file and populate tree from layer filters.
        private void btnSelect_Click(object sender, EventArgs e)
        {
            // The tree is cleared before the dialog opens, so cancelling the dialog leaves it
            // empty.
            trvFilters.Nodes.Clear();
            string fName = null;            
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = _filterString;
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                fName = dlg.FileName;
                lblFilename.Text = fName;
                btnOk.Enabled = true;                
                LayerFilterTree lftCur = _curDb.LayerFilters;
                LayerFilterCollection lfcCur = lftCur.Root.NestedFilters;
                _names = new List<string>();
                // Only root-level names are collected; nested names in the current drawing are not
                // compared.
                foreach (LayerFilter lf in lfcCur)
                {
                    _names.Add(lf.Name);
                }
                _extension = Path.GetExtension(fName).TrimStart('.').ToUpper();
                // Both readers add nodes to trvFilters as they go and return the
                // name-to-expression map. Any extension other than FLTR is read as a drawing.
                _layerFilters = _extension == "FLTR" ? ReadXmlFile(fName) : GetFilters(fName);
                trvFilters.ExpandAll();
            }
        }
        
        /// <summary>
        /// Same cascade as in export: unchecking a node clears its subtree through repeated
        /// AfterCheck events, and checking a node marks every ancestor.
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

        private void trvFilters_DoubleClick(object sender, EventArgs e)
        {
            trvFilters.ExpandAll();
            if (trvFilters.SelectedNode == null)
            {
                return;
            }
            string key = trvFilters.SelectedNode.Text;
            Application.ShowAlertDialog("Expression du filtre :\n\n" + _layerFilters[key]);
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            LayerFilterTree lftCur = _curDb.LayerFilters;
            // btnOk carries DialogResult.OK, so the dialog closes after this handler. The form is
            // reset first and the extension is saved for the next construction.
            AddFilters(lftCur, lftCur.Root, trvFilters.Nodes);
            lblFilename.Text = string.Empty;
            trvFilters.Nodes.Clear();
            btnOk.Enabled = false;
            SetFileFormat(_extension);
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
           lblFilename.Text = string.Empty;
           trvFilters.Nodes.Clear();
           // _layerFilters and _names keep their contents until the next file pick.
           btnOk.Enabled = false;
        }

        // Add layer filters to current drawing.
        private void AddFilters(LayerFilterTree lft, LayerFilter lFltr, TreeNodeCollection tnc)
        {
            LayerFilterCollection lfc = lFltr.NestedFilters;
            for (int i = 0; i < tnc.Count; i++)
            {
                TreeNode tn = tnc[i];
                // There is no name check here, because existing names were kept out of the tree
                // when it was built. Unchecked nodes are skipped together with their subtrees.
                if (tn.Checked)
                {
                    string key = tn.Text;
                    LayerFilter lFltrNew = new LayerFilter();
                    lFltrNew.Name = key;
                    lFltrNew.FilterExpression = _layerFilters[key];
                    lfc.Add(lFltrNew);
                    // The tree is assigned back to the current database after each addition.
                    _curDb.LayerFilters = lft;                        
                    if (tn.FirstNode != null)
                    {
                        AddFilters(lft, lFltrNew, tn.Nodes);
                    }
                }
            }
        }                

        // Read xml file to obtain layer filters.
        private Dictionary<string, string> ReadXmlFile(string filename)
        {
            var filters = new Dictionary<string, string>();
            try
            {
                XmlDocument xdoc = new XmlDocument();
                // With no resolver, external DTDs and entities referenced by the file are not
                // loaded.
                xdoc.XmlResolver = null;
                xdoc.Load(filename);
                // The second top-level node is taken as the element whose children are the
                // top-level filters, so a node such as an XML declaration is expected before it.
                var node = xdoc.ChildNodes[1].ChildNodes;

                GetNestedNodes(node, trvFilters.Nodes, filters);
            }
            catch
            {
                // Any failure, including a missing node or attribute, shows one alert. Filters and
                // tree nodes added before the failure are kept, and the partial map is returned.
                Application.ShowAlertDialog("Fichier XML non valide");                
            }
            return filters;
        }
      
        // Add nested node and layer filter.
        private void GetNestedNodes(
            XmlNodeList xmlNodes, 
            TreeNodeCollection treeNodes, 
            Dictionary<string, string> filters)
        {
            foreach (XmlNode node in xmlNodes)
            {
                // Attributes are read by position: the first is the filter name, the second its
                // expression.
                string fName = node.Attributes[0].Value;
                // An existing name skips this element and all its children.
                if (!_names.Contains(fName))
                {
                    var filterNode = treeNodes.Add(fName);
                    filterNode.Checked = true;
                    filters[fName] = node.Attributes[1].Value;                    
                    if (node.HasChildNodes)
                    {                        
                        GetNestedNodes(node.ChildNodes, filterNode.Nodes, filters);
                    }
                }
            }
        }

        // Get layer filters and nested filters from drawings.
        private Dictionary<string, string> GetFilters(string filename)
        {
            var filters = new Dictionary<string, string>();
            DocumentCollection dmc = Application.DocumentManager;
            bool docFound = false;
            foreach (Document doc in dmc)
            {
                // An open document is matched by exact path string and read under a document lock
                // instead of being opened again.
                if (doc.Name == filename)
                {
                    using (DocumentLock docLock = doc.LockDocument())
                    {  
                        LayerFilterTree lft = doc.Database.LayerFilters;
                        LayerFilterCollection lfc = lft.Root.NestedFilters;
                        GetNestedFilters(lfc, trvFilters.Nodes, filters);
                    }
                    docFound = true;
                    break;
                }
            }
            // Open drawing as new database to obtain layer filters.
            if (!docFound)
            {            
                // Otherwise the file is read into a database with no default content and no
                // document. The using block disposes it after its filters are copied into the tree
                // and the map.
                using (Database db = new Database(false, true))
                {
                    try
                    {
                        // FileShare.Read lets others keep reading the file meanwhile. false
                        // disallows code-page conversion, and the password is empty.
                        db.ReadDwgFile(filename, FileShare.Read, false, "");
                    }
                    catch (System.Exception)
                    {
                        Application.ShowAlertDialog(
                            "Impossible d'accéder au fichier :\n'" + filename + "'"
                        );
                        // On failure the alert is shown and null is returned, with no nodes added
                        // to the tree.
                        return null;
                    }
                    LayerFilterTree lft = db.LayerFilters;
                    LayerFilterCollection lfc = lft.Root.NestedFilters;
                    GetNestedFilters(lfc, trvFilters.Nodes, filters);
                }
            }
            return filters;
        }

        // Add nested filters to tree if not already existing.
        private void GetNestedFilters(
            LayerFilterCollection lfc, 
            TreeNodeCollection treeNodes, 
            Dictionary<string, string> filters)
        {
            foreach (LayerFilter lf in lfc)
            {
                string name = lf.Name;
                // ID filters, and filters whose names are in _names, are skipped with everything
                // nested under them.
                if (!lf.IsIdFilter)
                {
                    if (!_names.Contains(name))
                    {                    
                        TreeNode tn = treeNodes.Add(name);
                        tn.Checked = true;                         
                        filters[name] = lf.FilterExpression;
                        if (lf.NestedFilters.Count > 0)
                        {
                            // Recursive for nested filters.
                            GetNestedFilters(lf.NestedFilters, tn.Nodes, filters);
                        }
                    }
                }
            }
        }

        // Get last used import format from Windows registry.
        private string GetFileFormat()
        {
            string sKeyName = @"Software\FenraVan\CADnorm\LayerFilterImportExport";
            string ext = null;
            // CreateSubKey opens the key under the current user and creates it if it is absent. A
            // missing FileFormat value yields "DWG".
            using (RegistryKey softwareKey = Registry.CurrentUser.CreateSubKey(sKeyName))
            {
                ext = (string)softwareKey.GetValue("FileFormat", "DWG");
            }    
            return ext;
        }

        // Save last used import format to Windows registry.
        private void SetFileFormat(string ext)
        {
            string sKeyName = @"Software\FenraVan\CADnorm\LayerFilterImportExport";
            using (RegistryKey softwareKey = Registry.CurrentUser.CreateSubKey(sKeyName))
            {
                // Stores the extension exactly as btnOk_Click passes it, for example "DWT".
                softwareKey.SetValue("FileFormat", ext);
            }            
        }

        [CommandMethod("CN_IMPORTFILTER")]
        public void ImpFilter()
        {
            if (!Extensions.IsActive())
            {
                return;
            }
            
            // The form itself is the dialog; Import and Cancel both close it through their
            // DialogResult values.
            Application.ShowModalDialog(this);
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
        /// btnOk starts disabled until a file is picked. ControlBox is off, so the buttons are the
        /// shown ways to close the dialog.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnSelect = new System.Windows.Forms.Button();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.lblFiles = new System.Windows.Forms.Label();
            this.lblFilter = new System.Windows.Forms.Label();
            this.trvFilters = new System.Windows.Forms.TreeView();
            this.lblFilename = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // btnSelect
            // 
            this.btnSelect.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSelect.Location = new System.Drawing.Point(197, 15);
            this.btnSelect.Name = "btnSelect";
            this.btnSelect.Size = new System.Drawing.Size(75, 23);
            this.btnSelect.TabIndex = 7;
            this.btnSelect.Text = "Parcourir...";
            this.btnSelect.UseVisualStyleBackColor = true;
            this.btnSelect.Click += new System.EventHandler(this.btnSelect_Click);
            // 
            // btnOk
            // 
            this.btnOk.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOk.Enabled = false;
            this.btnOk.Location = new System.Drawing.Point(59, 174);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(75, 23);
            this.btnOk.TabIndex = 9;
            this.btnOk.Text = "Importer";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(151, 174);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 10;
            this.btnCancel.Text = "Annuler";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // lblFiles
            // 
            this.lblFiles.AutoSize = true;
            this.lblFiles.Location = new System.Drawing.Point(12, 25);
            this.lblFiles.Name = "lblFiles";
            this.lblFiles.Size = new System.Drawing.Size(79, 13);
            this.lblFiles.TabIndex = 11;
            this.lblFiles.Text = "Fichier source :";
            // 
            // lblFilter
            // 
            this.lblFilter.AutoSize = true;
            this.lblFilter.Location = new System.Drawing.Point(12, 76);
            this.lblFilter.Name = "lblFilter";
            this.lblFilter.Size = new System.Drawing.Size(103, 13);
            this.lblFilter.TabIndex = 12;
            this.lblFilter.Text = "Filtres des propriétés";
            // 
            // trvFilters
            // 
            this.trvFilters.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.trvFilters.CheckBoxes = true;
            this.trvFilters.Location = new System.Drawing.Point(15, 93);
            this.trvFilters.Name = "trvFilters";
            this.trvFilters.Size = new System.Drawing.Size(257, 67);
            this.trvFilters.TabIndex = 14;
            this.trvFilters.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.trvFilters_AfterCheck);
            this.trvFilters.DoubleClick += new System.EventHandler(this.trvFilters_DoubleClick);
            // 
            // lblFilename
            // 
            this.lblFilename.AutoSize = true;
            this.lblFilename.Location = new System.Drawing.Point(15, 42);
            this.lblFilename.Name = "lblFilename";
            this.lblFilename.Size = new System.Drawing.Size(0, 13);
            this.lblFilename.TabIndex = 15;
            // 
            // ImportFilter
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 212);
            this.ControlBox = false;
            this.Controls.Add(this.lblFilename);
            this.Controls.Add(this.trvFilters);
            this.Controls.Add(this.lblFilter);
            this.Controls.Add(this.lblFiles);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnSelect);
            this.MinimumSize = new System.Drawing.Size(300, 250);
            this.Name = "ImportFilter";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Importer des filtres";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Button btnSelect;
        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Label lblFiles;
        private System.Windows.Forms.Label lblFilter;
        private System.Windows.Forms.TreeView trvFilters;
        private System.Windows.Forms.Label lblFilename;
        #endregion
    }
}
