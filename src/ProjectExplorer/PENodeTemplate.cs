/*
 * A project explorer node that stands for one textbook, keyed by an id and showing a book name.
 * Renaming the node writes through to the shared view model, which the plugin's static property
 * supplies at construction. Double-clicking, or choosing the node's one menu entry, marks the book
 * as loaded. It then opens or reuses a TextBookPanel on the WPF dispatcher. Deleting the node
 * removes the book from the view model, but only under a PEBranchTemplate parent.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using Lumos.GUI;
using Lumos.GUI.Facade;
using Lumos.GUI.GuiActions;
using Lumos.GUI.BaseWindow;
using Lumos.GUI.Windows;
using Lumos.GUI.Windows.ProjectExplorer;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools.I18n;
using static Lumos.GUI.Windows.ProjectExplorer.AbstractExplorerItem;
using TextbookGUI.ViewModels;

namespace TextbookGUI.ProjectExplorer
{
    internal class PENodeTemplate :AbstractGuiExplorerNode
    {
        private readonly MainViewModel _mainViewModel;
        private string name;
        private string _id;

        public PENodeTemplate(string ID, string bookname) : base("masks", Array.Empty<string>())
        {
            _mainViewModel = TextbookGuiPlugin.ViewModel;
            _id = ID;
            name = bookname;
           
        }

        public override string ID => _id;
        public override bool SetNameAllowed => true;
        public override string DisplayName
        {
            set
            {
                if (SetNameAllowed)
                {
                    name = value;
                    // The new name is pushed to the view model under this node's ID, so the stored
                    // book and the tree label keep the same name.
                    _mainViewModel.AddOrUpdateBook(ID, name);
                }
            }
            get => name;

        }
        public override IConfigurable PropertiesElement => null;
        public override EPropertiesMode PropertiesMode => EPropertiesMode.NoProperties;
        public override ENodeOptions NodeOptions => base.NodeOptions;

        protected override void OnInTreeChanged()
        {
            base.OnInTreeChanged();
        }
        public override ReadOnlyCollection<ActionItemMetadata> MenuItems
        {
            get
            {
                // The click handler calls nodeDoubleClick, so "Edit Textbook" in the menu goes
                // through the same path as a double-click.
                var context = new List<ActionItemMetadata>
                {
                    new ActionItemMetadata("ActEditTemplate", ID, "",
                        "masks", EActionItemDisplayType.MenuItem, 0, "0_TemplateBranch", null,
                        new ActionItemClick(()=>nodeDoubleClick()),  null, null)
                        {
                        // The label is resolved through the translation lookup each time the menu
                        // asks for it, so it follows the current language.
                        DisplayNameFunction = async () => "Edit Textbook".T()
                    }
                };

                return context.AsReadOnly();
            }
        }
        protected override async Task<EDoubleClickResult> nodeDoubleClickInternal()
        {
            // The view model is marked with this book before the panel is shown, and the panel
            // binds to that same view model.
            _mainViewModel.loadedTextbookID = ID;
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // The window lookup and creation run on the UI dispatcher. The first panel that is
                // not disposed is reused, so repeated double-clicks bring up one panel rather than
                // several.
                var tbGui = Lumos.GUI.WindowManager.getInstance().GuiWindows.OfType<TextBookPanel>().FirstOrDefault(p => !p.IsDisposed);
                if (tbGui == null || tbGui.IsDisposed)
                {
                    // A new panel must be registered with the window manager before ShowWindow can
                    // display it.
                    tbGui = new TextBookPanel(TextbookGuiPlugin.ViewModel);
                    Lumos.GUI.WindowManager.getInstance().AddWindow(tbGui);
                }
                Lumos.GUI.WindowManager.getInstance().ShowWindow(tbGui);
                tbGui.Focus();
            });
            // SuppressDetails is returned once the panel has been shown.
            return EDoubleClickResult.SuppressDetails;
        }
       

        private static readonly LumosLIB.Kernel.Log.ILumosLog log = LumosLogger.getInstance("PENodeTemplate");
        public override async Task<bool> deleteItem(DeletionContext context)
        {
            try
            {
                // The book is deleted only under a PEBranchTemplate parent. Any other parent, or
                // an exception that gets logged, returns false and leaves the book in place.
                if (ParentBranch is PEBranchTemplate)
                {
                    _mainViewModel.RemoveBookById(ID);
                    return true;

                }
            }catch(Exception e)
            {
                log.Error(e);
            }
                return false;


        }

    }
    }
