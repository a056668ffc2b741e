using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Lumos.GUI.GuiActions;
using Lumos.GUI.Resource;
using Lumos.GUI.Windows.ProjectExplorer;
using LumosLIB.Tools.I18n;
using LumosProtobuf.Resource;
using org.dmxc.lumos.Kernel.Resource;

namespace TextbookGUI.ProjectExplorer
{
    /// <summary>
    /// The "Textbook" branch of the project explorer. It holds a node for each book and offers
    /// "Add Textbook".
    /// </summary>
    internal class PEBranchTemplate : AbstractExplorerBranch
    {
        public override string ID => "TextbookBranch";

        public override string DisplayName => "Textbook".T();

        /// <summary>
        /// A node that already stands under this ID is replaced, so loading the settings again
        /// doesn't list a book twice.
        /// </summary>
        public void AddTemplateNode(string id, string name)
        {
            foreach (var old in Nodes.Where(n => n.ID == id).ToList())
                RemoveNode(old);
            AddNode(new PENodeTemplate(id, name));
        }

        /// <summary>
        /// Drops every book's node, before a project's books are listed.
        /// </summary>
        public void RemoveAllNodes()
        {
            foreach (var node in Nodes.ToList())
                RemoveNode(node);
        }

        public override ReadOnlyCollection<ActionItemMetadata> MenuItems
        {
            get
            {
                var context = new List<ActionItemMetadata>
                {
                    new ActionItemMetadata("ActAddTemplate", ID, "",
                        "masks", EActionItemDisplayType.MenuItem, 0, "0_TemplateBranch", null,
                        new ActionItemClick(AddTextbook), null, null)
                    {
                        DisplayNameFunction = async () => "Add Textbook".T()
                    }
                };

                return context.AsReadOnly();
            }
        }

        /// <summary>
        /// The new book takes the lowest number that no book and no stored script uses, so it
        /// never opens the script of a deleted book.
        /// </summary>
        private void AddTextbook()
        {
            int number = 1;
            while (TextbookGuiPlugin.ViewModel.Booklist.Any(b => b.BookID == number.ToString()) ||
                   ResourceManager.getInstance().ExistsResource(EResourceType.RtUnspecified,
                       new LumosResourceMetadata("TextBook_" + number + ".json", EResourceContentType.PlainText), EIOFlags.Nothing))
            {
                number++;
            }

            string id = number.ToString();
            string name = "Textbook " + id;
            TextbookGuiPlugin.ViewModel.AddOrUpdateBook(id, name);
            AddTemplateNode(id, name);
        }
    }
}
