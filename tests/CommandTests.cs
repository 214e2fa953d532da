// Tests of the three commands and the rules they rest on. They begin behind the licence check:
// they open drawings through the stand-in, create the dialogs and call their handlers as the
// commands do.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.LayerManager;
using LayerFilterImportExport;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LayerFilterImportExport.Tests
{
    /// <summary>
    /// The tests share the static document manager and Console.Out, and the assembly attribute runs
    /// them one at a time. Each Open makes its drawing the active one, which
    /// HostApplicationServices.WorkingDatabase returns, so the order of Open calls decides which
    /// drawing the dialogs work on.
    /// </summary>
    public class CommandTests
    {
        /// <summary>
        /// Instance members of any visibility, so the helpers below reach the dialogs' private
        /// fields, controls and handlers by name.
        /// </summary>
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Looks the method up on the runtime type. A wrong name gives a null MethodInfo and so a
        /// NullReferenceException, and an exception inside the method arrives wrapped in
        /// TargetInvocationException.
        /// </summary>
        private static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, Members).Invoke(target, args);
        }

        private static T Get<T>(object target, string field)
        {
            return (T)target.GetType().GetField(field, Members).GetValue(target);
        }

        /// <summary>
        /// Writes a private field directly, which puts a dialog into the state its handlers expect
        /// without showing it.
        /// </summary>
        private static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, Members).SetValue(target, value);
        }

        // A filter element of the stand-in's drawing format, named NAME with expression "NAME==name".
        private static string F(string name, string nested = "", bool idFilter = false)
        {
            // For example, F("A", F("B")) gives an A element holding a B element, each with
            // idFilter="false". Names go in unescaped, so they must not hold quotes, < or &.
            return "<filter name=\"" + name + "\" expression=\"NAME==" + name + "\" idFilter=\""
                + (idFilter ? "true" : "false") + "\">" + nested + "</filter>";
        }

        private static string Drawing(string content, string extension = ".dwg")
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
            // Wraps the content in the drawing root whose filter and ucs children ReadDwgFile
            // reads.
            File.WriteAllText(path, "<drawing>" + content + "</drawing>");
            return path;
        }

        private static Database Open(string content)
        {
            // This drawing also becomes the active one, so a later Open replaces the working
            // database that SelectSource sees.
            return Application.DocumentManager.Open(Drawing(content)).Database;
        }

        private static Database Read(string path)
        {
            // A separate database not registered as a document, so checking a saved result leaves
            // the active drawing unchanged.
            Database db = new Database(false, true);
            db.ReadDwgFile(path, FileShare.Read, false, "");
            return db;
        }

        // The filter tree as "A(B,C),D".
        private static string Tree(LayerFilter parent)
        {
            // Recurses through nested filters. A root holding Murs (with Porteurs and Cloisons)
            // and then Sols gives "Murs(Porteurs,Cloisons),Sols". An empty tree gives "".
            return string.Join(",", parent.NestedFilters.Select(
                f => f.NestedFilters.Count > 0 ? f.Name + "(" + Tree(f) + ")" : f.Name));
        }

        /// <summary>
        /// The same notation for a dialog's TreeView, so dialog and drawing contents compare as
        /// strings.
        /// </summary>
        private static string Tree(TreeNodeCollection nodes)
        {
            return string.Join(",", nodes.Cast<TreeNode>().Select(
                n => n.Nodes.Count > 0 ? n.Text + "(" + Tree(n.Nodes) + ")" : n.Text));
        }

        private static string Alerts(Action action)
        {
            // Console.Out is restored in finally even if the action throws. ShowAlertDialog writes
            // to the console, so the returned text holds every alert together with any other
            // console output.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        // What btnSelect_Click does once the user has picked a file.
        private static ImportFilter SelectSource(string file)
        {
            ImportFilter form = new ImportFilter();
            // The working drawing's top-level filter names go into _names before the source is
            // read, and the "Existant" test relies on them.
            Set(form, "_names", HostApplicationServices.WorkingDatabase.LayerFilters.Root.NestedFilters
                .Select(f => f.Name).ToList());
            // "C:\x\a.fltr" gives "FLTR", which selects ReadXmlFile; any other extension, such as
            // DWG or DWT, goes to GetFilters.
            string extension = Path.GetExtension(file).TrimStart('.').ToUpper();
            Set(form, "_extension", extension);
            // Whatever the reader returns becomes _layerFilters, null included, as the
            // unreadable-file test expects after its alert.
            Set(form, "_layerFilters", Call(form, extension == "FLTR" ? "ReadXmlFile" : "GetFilters", file));
            return form;
        }

        // What ExpFilter lists once the licence is checked.
        private static ExportFilter ListFilters(Database db)
        {
            ExportFilter form = new ExportFilter();
            var filters = new Dictionary<string, string>();
            Set(form, "_layerFilters", filters);
            // Only top-level filters are added here, each checked, with its expression stored
            // under its name; GetNested adds the nodes below each one.
            foreach (LayerFilter lf in db.LayerFilters.Root.NestedFilters)
            {
                TreeNode tn = Get<TreeView>(form, "trvFilters").Nodes.Add(lf.Name);
                tn.Checked = true;
                filters[lf.Name] = lf.FilterExpression;
                Call(form, "GetNested", lf, tn);
            }
            return form;
        }

        // BatchForm with the given drawings listed, then OK.
        private static void RunBatch(Action<Database> action, params string[] files)
        {
            // The list is filled directly, skipping btnAdd's file dialog, and btnOk_Click runs
            // with no form shown, so every file is read, changed and saved before RunBatch
            // returns.
            BatchForm batch = new BatchForm(action);
            Get<ListBox>(batch, "lstFiles").Items.AddRange(files);
            Call(batch, "btnOk_Click", batch, EventArgs.Empty);
        }

        [Fact]
        public void ImportFilter_AddsTheSourceFiltersNestedToTheWorkingDrawing()
        {
            string source = Drawing(F("Murs", F("Porteurs") + F("Cloisons")) + F("Sols"));
            Database working = Open(F("Existant"));
            ImportFilter form = SelectSource(source);

            Call(form, "btnOk_Click", form, EventArgs.Empty);

            // The working drawing's own filter stays first, and the source filters follow it with
            // their nesting kept.
            Assert.Equal("Existant,Murs(Porteurs,Cloisons),Sols", Tree(working.LayerFilters.Root));
            // Root item 1 is Murs, and its item 1 is Cloisons, whose expression F wrote as
            // NAME==Cloisons.
            Assert.Equal("NAME==Cloisons", working.LayerFilters.Root.NestedFilters.ElementAt(1)
                .NestedFilters.ElementAt(1).FilterExpression);
        }

        [Fact]
        public void ExportFilter_WritesTheCheckedFiltersNestedIntoEachPickedDrawing()
        {
            Database active = Open(F("Murs", F("Porteurs", F("Béton"))) + F("Sols") + F("Toits"));
            ExportFilter form = ListFilters(active);
            // Nodes[1] is Sols. Unchecking it keeps Sols out of both targets, while Murs with its
            // nested filters and Toits go in.
            Get<TreeView>(form, "trvFilters").Nodes[1].Checked = false;
            string first = Drawing(F("Existant"));
            // A .dwt target holding only a UCS, which must still be present after the save.
            string second = Drawing("<ucs name=\"Nord\" />", ".dwt");

            // DoExport is bound to this form by name, so the batch runs with the checks made
            // above.
            RunBatch((Action<Database>)Delegate.CreateDelegate(typeof(Action<Database>), form, "DoExport"),
                first, second);

            Assert.Equal("Existant,Murs(Porteurs(Béton)),Toits", Tree(Read(first).LayerFilters.Root));
            Database target = Read(second);
            Assert.Equal("Murs(Porteurs(Béton)),Toits", Tree(target.LayerFilters.Root));
            Assert.Equal("NAME==Béton", target.LayerFilters.Root.NestedFilters.First()
                .NestedFilters.First().NestedFilters.First().FilterExpression);
            Assert.Contains("Nord", File.ReadAllText(second));
        }

        [Fact]
        public void ExportUcs_ListsTheSavedUcsAndCopiesTheSelectedOnesIntoEachPickedDrawing()
        {
            Database source = Open("<ucs name=\"Nord\" /><ucs name=\"Façade\" /><ucs name=\"Sud\" />");
            string target = Drawing("<ucs name=\"Façade\" /><ucs name=\"Ouest\" />");
            using (Transaction tr = source.TransactionManager.StartTransaction())
            {
                UcsTableRecord[] records = source.GetUCSs();
                ExportUcs form = new ExportUcs(records);
                ListBox list = Get<ListBox>(form, "lstUcs");
                Assert.Equal(new[] { "Nord", "Façade", "Sud" }, list.Items.Cast<object>().Select(list.GetItemText));

                list.ClearSelected();
                // Source order is Nord, Façade, Sud, so indices 1 and 2 pick Façade and Sud.
                list.SelectedIndices.Add(1);
                list.SelectedIndices.Add(2);
                var ids = new ObjectIdCollection(list.SelectedItems.Cast<UcsTableRecord>()
                    .Select(ucs => ucs.ObjectId).ToArray());
                // The target already holds Façade and Ouest. Its Façade is removed and the copy
                // appended, so the result is Ouest, Façade, Sud.
                RunBatch(db => source.WblockCloneObjects(ids, db.UcsTableId, new IdMapping(),
                    DuplicateRecordCloning.Replace, false), target);
            }

            Database copy = Read(target);
            using (copy.TransactionManager.StartTransaction())
            {
                Assert.Equal(new[] { "Ouest", "Façade", "Sud" }, copy.GetUCSs().Select(ucs => ucs.Name));
            }
            Database empty = Open(F("Murs"));
            using (empty.TransactionManager.StartTransaction())
            {
                // A drawing with filters but no ucs elements gives an empty array.
                Assert.Empty(empty.GetUCSs());
            }
        }

        [Fact]
        public void Commands_StopAtTheLicenceCheckWithoutADialogOrAChange()
        {
            string content = F("Murs", F("Porteurs")) + "<ucs name=\"Nord\" />";
            Database db = Open(content);
            string file = Application.DocumentManager.MdiActiveDocument.Name;
            bool shown = false;
            // A dialog shown by mistake is closed, so that the test fails rather than waits.
            Timer timer = new Timer { Interval = 500 };
            timer.Tick += (s, e) =>
            {
                shown = true;
                // ToList copies OpenForms first, because closing a form changes the collection
                // being enumerated.
                foreach (Form open in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList())
                {
                    open.Close();
                }
            };
            // A Windows Forms timer ticks only while a message loop runs, such as the one a modal
            // dialog starts, so if no dialog appears the commands return before any tick.
            timer.Start();

            new ImportFilter().ImpFilter();
            new ExportFilter().ExpFilter();
            new ExportUcs().ExportUcsCmd();
            timer.Stop();

            Assert.False(shown);
            Assert.Equal("Murs(Porteurs)", Tree(db.LayerFilters.Root));
            // Compares the file text with exactly what Drawing wrote, so any save by a command
            // fails the test.
            Assert.Equal("<drawing>" + content + "</drawing>", File.ReadAllText(file));
        }

        [Fact]
        public void ImportFilter_LeavesOutIdFiltersAndExistingNamesWithTheirSubtree()
        {
            // Murs holds the ID filter Groupe (with Dedans) and Porteurs; Calques is an ID filter;
            // Existant matches the working drawing. Only Murs(Porteurs) is expected, so each
            // left-out filter drops its whole subtree.
            string source = Drawing(F("Murs", F("Groupe", F("Dedans"), true) + F("Porteurs"))
                + F("Calques", F("Autre"), true) + F("Existant", F("Sous")));
            // Opened after the source file is written, this drawing becomes the working one whose
            // names SelectSource reads.
            Open(F("Existant"));

            ImportFilter form = SelectSource(source);

            Assert.Equal("Murs(Porteurs)", Tree(Get<TreeView>(form, "trvFilters").Nodes));
        }

        [Fact]
        public void ExportFilter_LeavesOutIdFiltersAndNamesThatTheTargetHasAtAnyDepth()
        {
            ExportFilter form = ListFilters(Open(F("Murs", F("Groupe", F("Dedans"), true) + F("Porteurs"))
                + F("Sols", F("Carrelage"))));
            Assert.Equal("Murs(Porteurs),Sols(Carrelage)", Tree(Get<TreeView>(form, "trvFilters").Nodes));
            string target = Drawing(F("Niveaux", F("Sols")));

            RunBatch((Action<Database>)Delegate.CreateDelegate(typeof(Action<Database>), form, "DoExport"), target);

            // Sols appears in the target only nested under Niveaux, yet Sols(Carrelage) is left
            // out, so names are matched at any depth. Murs(Porteurs) is appended after the
            // existing tree.
            Assert.Equal("Niveaux(Sols),Murs(Porteurs)", Tree(Read(target).LayerFilters.Root));
        }

        [Theory]
        [InlineData(typeof(ImportFilter))]
        [InlineData(typeof(ExportFilter))]
        public void FilterTree_UncheckingClearsTheChildrenAndCheckingSetsTheParents(Type dialog)
        {
            // An empty drawing is opened first so that a working database exists when the dialog
            // is created.
            Open("");
            TreeView tree = Get<TreeView>(Activator.CreateInstance(dialog), "trvFilters");
            TreeNode parent = tree.Nodes.Add("Murs");
            TreeNode child = parent.Nodes.Add("Porteurs");
            TreeNode grandChild = child.Nodes.Add("Béton");
            parent.Checked = child.Checked = grandChild.Checked = true;

            parent.Checked = false;
            Assert.False(child.Checked);
            Assert.False(grandChild.Checked);

            // After the top node cleared both levels below it, checking the deepest node again
            // checks each ancestor up to the root.
            grandChild.Checked = true;
            Assert.True(child.Checked);
            Assert.True(parent.Checked);
        }

        [Fact]
        public void ImportFilter_ReadsAFltrFileAndAlertsOnAnInvalidOne()
        {
            string fltr = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".fltr");
            File.WriteAllText(fltr, "<?xml version=\"1.0\"?><filters><filter name=\"Murs\" expression=\"NAME==MUR*\">"
                + "<filter name=\"Porteurs\" expression=\"NAME==MUR-P*\" /></filter></filters>");
            Open(F("Sols"));

            ImportFilter form = SelectSource(fltr);

            Assert.Equal("Murs(Porteurs)", Tree(Get<TreeView>(form, "trvFilters").Nodes));
            Assert.Equal("NAME==MUR-P*", Get<Dictionary<string, string>>(form, "_layerFilters")["Porteurs"]);
            // An unclosed root makes the file invalid XML. The expected result is an alert, and
            // Alerts would pass any exception out and fail the test.
            File.WriteAllText(fltr, "<filters>");
            Assert.Contains("Fichier XML non valide", Alerts(() => SelectSource(fltr)));
        }

        [Fact]
        public void Drawings_AreReadFromAnOpenDocumentAndAnUnreadableOneGivesAnAlert()
        {
            Database open = Open(F("Murs"));
            string source = Application.DocumentManager.MdiActiveDocument.Name;
            LayerFilter added = new LayerFilter();
            added.Name = "Ajouté";
            open.LayerFilters.Root.NestedFilters.Add(added);
            Open("");
            // The filter added only in memory appears in the list, so a source path matching an
            // open document is read from that document, not from its file.
            Assert.Equal("Murs,Ajouté", Tree(Get<TreeView>(SelectSource(source), "trvFilters").Nodes));

            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dwg");
            ImportFilter form = null;
            // form is assigned inside the lambda so that its field can be checked after the alert.
            Assert.Contains("Impossible d'accéder au fichier :\n'" + missing + "'", Alerts(() => form = SelectSource(missing)));
            Assert.Null(Get<Dictionary<string, string>>(form, "_layerFilters"));

            string target = Drawing(F("Sols"));
            int runs = 0;
            // The missing file comes first in the batch. One run shows that the action still ran
            // on the readable target after the alert.
            Assert.Contains(missing, Alerts(() => RunBatch(db => runs++, missing, target)));
            Assert.Equal(1, runs);
        }

        [Fact]
        public void ImportFilter_OffersTheLastFormatImportedFirst()
        {
            Open("");
            foreach (string extension in new[] { "FLTR", "DWT", "DWG" })
            {
                ImportFilter form = new ImportFilter();
                Set(form, "_extension", extension);
                // An empty dictionary imports no filters, so only the remembered extension is
                // under test.
                Set(form, "_layerFilters", new Dictionary<string, string>());
                Call(form, "btnOk_Click", form, EventArgs.Empty);

                // A new dialog's filter string must put the last imported extension first; item 1
                // is that entry's pattern, for example "*.dwt" after a DWT import.
                Assert.Equal("*." + extension.ToLower(), Get<string>(new ImportFilter(), "_filterString").Split('|')[1]);
            }
        }
    }
}
