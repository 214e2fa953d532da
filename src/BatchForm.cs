// The batch dialog of the export commands: applies one action to each drawing the user picks.
using System;
using System.IO;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace LayerFilterImportExport
{
    /// <summary>
    /// Batch dialog that applies one action to each drawing the user picks, then saves the drawing
    /// back to its file.
    /// </summary>
    public class BatchForm : Form
    {
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// The caller's work on one drawing; btnOk_Click runs it once for each listed file that
        /// reads, on a database that is disposed right after that file is saved.
        /// </summary>
        private Action<Database> _action;

        public BatchForm(Action<Database> action)
        {
            InitializeComponent();
            _action = action;
        }

        // Browse for target drawings and list them.
        private void btnAdd_Click(object sender, EventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "Dessin (*.dwg)|*.dwg|Gabarit (*.dwt)|*.dwt";
            dlg.Multiselect = true;
            // OK stays disabled until at least one name is listed. Names are appended as picked
            // with no check for repeats, so a file picked twice is processed and saved twice.
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                lstFiles.Items.AddRange(dlg.FileNames);
                btnOk.Enabled = true;
            }
        }

        // Apply the action to each listed drawing and save it.
        private void btnOk_Click(object sender, EventArgs e)
        {
            // btnOk has DialogResult OK, so the form closes with OK once this handler has worked
            // through every listed file.
            foreach (string file in lstFiles.Items)
            {
                // A fresh database for each file, built with no default drawing and no document,
                // and disposed by the using block even when the action throws.
                using (Database db = new Database(false, true))
                {
                    try
                    {
                        // Any exception from reading brings an alert and skips to the next file.
                        // The other files are still processed, as the test with a missing file
                        // checks.
                        db.ReadDwgFile(file, FileShare.Read, false, "");
                    }
                    catch (System.Exception)
                    {
                        Application.ShowAlertDialog(
                            "Impossible d'accéder au fichier :\n'" + file + "'"
                        );
                        continue;
                    }
                    _action(db);
                    // Input is closed before SaveAs writes to the same path it was read from, so
                    // the picked file is overwritten with the action's result.
                    db.CloseInput(true);
                    db.SaveAs(file, DwgVersion.Current);
                }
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

        private void InitializeComponent()
        {
            this.lblFiles = new System.Windows.Forms.Label();
            this.lstFiles = new System.Windows.Forms.ListBox();
            this.btnAdd = new System.Windows.Forms.Button();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblFiles
            // 
            this.lblFiles.AutoSize = true;
            this.lblFiles.Location = new System.Drawing.Point(12, 20);
            this.lblFiles.Name = "lblFiles";
            this.lblFiles.Size = new System.Drawing.Size(94, 13);
            this.lblFiles.TabIndex = 1;
            this.lblFiles.Text = "Dessins cibles :";
            // 
            // lstFiles
            // 
            this.lstFiles.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lstFiles.FormattingEnabled = true;
            this.lstFiles.HorizontalScrollbar = true;
            this.lstFiles.Location = new System.Drawing.Point(15, 44);
            this.lstFiles.Name = "lstFiles";
            this.lstFiles.Size = new System.Drawing.Size(257, 108);
            this.lstFiles.TabIndex = 2;
            // 
            // btnAdd
            // 
            this.btnAdd.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnAdd.Location = new System.Drawing.Point(197, 15);
            this.btnAdd.Name = "btnAdd";
            this.btnAdd.Size = new System.Drawing.Size(75, 23);
            this.btnAdd.TabIndex = 3;
            this.btnAdd.Text = "Ajouter...";
            this.btnAdd.UseVisualStyleBackColor = true;
            this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
            // 
            // btnOk
            // 
            this.btnOk.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOk.Enabled = false;
            this.btnOk.Location = new System.Drawing.Point(59, 166);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(75, 23);
            this.btnOk.TabIndex = 4;
            this.btnOk.Text = "OK";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(151, 166);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 5;
            this.btnCancel.Text = "Annuler";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // BatchForm
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(284, 201);
            this.Controls.Add(this.lblFiles);
            this.Controls.Add(this.lstFiles);
            this.Controls.Add(this.btnAdd);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(300, 240);
            this.Name = "BatchForm";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Traitement par lots";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label lblFiles;
        private System.Windows.Forms.ListBox lstFiles;
        private System.Windows.Forms.Button btnAdd;
        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.Button btnCancel;

        #endregion
    }
}
