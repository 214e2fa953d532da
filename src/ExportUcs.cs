/*
 * Copies chosen named UCS records from the working database into other databases. ExportUcsCmd
 * lists the records returned by GetUCSs in a multi-select list. On OK it gathers the ObjectIds of
 * the selected records and gives BatchForm a callback, which clones those ids into each Database
 * it is called with. All of this happens inside one transaction on the source database.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Collections;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using System.Linq;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace LayerFilterImportExport
{
    public class ExportUcs : Form
    {
        private System.ComponentModel.IContainer components = null;

        public ExportUcs()
        {
            InitializeComponent();
        }

        public ExportUcs(UcsTableRecord[] UCSs)
        {
            InitializeComponent();
            // The list items are the records themselves, shown by their Name property, so
            // SelectedItems can be cast back to UcsTableRecord.
            lstUcs.DataSource = UCSs;
            lstUcs.DisplayMember = "Name";
        }

        [CommandMethod("CN_EXPORTUCS")]
        public void ExportUcsCmd()
        {
            if (!Extensions.IsActive())
            {
                return;
            }

            Database sourceDb = HostApplicationServices.WorkingDatabase;

            using (Transaction tr = sourceDb.TransactionManager.StartTransaction())
            {
                UcsTableRecord[] UCSs = sourceDb.GetUCSs();
                // With no records, an alert is shown and the return leaves the transaction's using
                // block without Commit.
                if (UCSs == null || UCSs.Length == 0)
                {
                    Application.ShowAlertDialog("Ce dessin ne comporte pas SCU enregistré");
                    return;
                }
                else
                {
                    using (ExportUcs form = new ExportUcs(UCSs))
                    {
                        if (Application.ShowModalDialog(form) == DialogResult.OK)
                        {
                            IEnumerable<ObjectId> ucsIds = form.lstUcs.SelectedItems.Cast<UcsTableRecord>().Select(ucs => ucs.ObjectId);
                            var ids = new ObjectIdCollection(ucsIds.ToArray());

                            // An empty selection ends the command without showing BatchForm.
                            if (ids.Count == 0)
                            {
                                return;
                            } 
                            else 
                            {
                                using (BatchForm batchForm = new BatchForm(
                                    (db) =>
                                        {
                                          // A fresh IdMapping per target keeps one database's
                                          // mappings out of the next. Replace overwrites a record
                                          // with the same name in the target's UCS table, and
                                          // false means ids are translated during this call rather
                                          // than deferred.
                                          IdMapping mapping = new IdMapping();
                                          sourceDb.WblockCloneObjects(
                                          ids, 
                                          db.UcsTableId, 
                                          mapping, 
                                          DuplicateRecordCloning.Replace, false);
                                        }))
                                {
                                    batchForm.Text = "Export SCU";
                                    Application.ShowModalDialog(batchForm);
                                }
                            }
                        }
                    }
                }
                tr.Commit();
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
        /// lstUcs allows extended multi-selection with Ctrl and Shift, and btnOk closes the dialog
        /// with OK.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnOk = new System.Windows.Forms.Button();
            this.lstUcs = new System.Windows.Forms.ListBox();
            this.lblExport = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // btnOk
            // 
            this.btnOk.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOk.Location = new System.Drawing.Point(105, 184);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(75, 23);
            this.btnOk.TabIndex = 1;
            this.btnOk.Text = "OK";
            this.btnOk.UseVisualStyleBackColor = true;
            // 
            // lstUcs
            // 
            this.lstUcs.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lstUcs.FormattingEnabled = true;
            this.lstUcs.Location = new System.Drawing.Point(12, 42);
            this.lstUcs.Name = "lstUcs";
            this.lstUcs.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
            this.lstUcs.Size = new System.Drawing.Size(259, 134);
            this.lstUcs.TabIndex = 2;
            // 
            // lblExport
            // 
            this.lblExport.AutoSize = true;
            this.lblExport.Location = new System.Drawing.Point(13, 13);
            this.lblExport.Name = "lblExport";
            this.lblExport.Size = new System.Drawing.Size(220, 26);
            this.lblExport.TabIndex = 3;
            this.lblExport.Text = "Sélectionnez les SCU à exporter\r\n(Utilisez CTRL et MAJ pour sélection multiple)";
            // 
            // ExportUcs
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 219);
            this.Controls.Add(this.lblExport);
            this.Controls.Add(this.lstUcs);
            this.Controls.Add(this.btnOk);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ExportUcs";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Exporter SCU";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.ListBox lstUcs;
        private System.Windows.Forms.Label lblExport;

        #endregion
    }
}
