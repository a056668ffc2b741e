// Stand-in for the host program's project explorer: branches hold their nodes, and a node's or a
// branch's menu items can be run through their click delegates. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Lumos.GUI.GuiActions;
using Lumos.GUI.Windows.ProjectExplorer;

namespace Lumos.GUI.GuiActions
{
    public delegate void ActionItemClick();

    public enum EActionItemDisplayType
    {
        MenuItem
    }

    public class ActionItemMetadata
    {
        public ActionItemMetadata(string name, string contextID, string description, string iconKey,
            EActionItemDisplayType displayType, int order, string group, string parentName,
            ActionItemClick click, Func<bool> isEnabled, Func<bool> isVisible)
        {
            Click = click;
        }

        public ActionItemClick Click { get; }
        public Func<Task<string>> DisplayNameFunction { get; set; }
    }
}

namespace Lumos.GUI.Windows.ProjectExplorer
{
    public interface IConfigurable
    {
    }

    public class DeletionContext
    {
    }

    public abstract class AbstractExplorerItem
    {
        public enum EPropertiesMode
        {
            NoProperties
        }

        public enum ENodeOptions
        {
            None
        }

        public enum EDoubleClickResult
        {
            ShowDetails,
            SuppressDetails
        }

        public abstract string ID { get; }

        public virtual ReadOnlyCollection<ActionItemMetadata> MenuItems => new List<ActionItemMetadata>().AsReadOnly();
    }

    public abstract class AbstractGuiExplorerNode : AbstractExplorerItem
    {
        protected AbstractGuiExplorerNode(string iconKey, string[] overlayIconKeys)
        {
        }

        public abstract string DisplayName { get; set; }
        public AbstractExplorerBranch ParentBranch { get; internal set; }
        public virtual bool SetNameAllowed => false;
        public virtual IConfigurable PropertiesElement => null;
        public virtual EPropertiesMode PropertiesMode => EPropertiesMode.NoProperties;
        public virtual ENodeOptions NodeOptions => ENodeOptions.None;

        protected virtual void OnInTreeChanged()
        {
        }

        public Task<EDoubleClickResult> nodeDoubleClick() => nodeDoubleClickInternal();

        protected virtual Task<EDoubleClickResult> nodeDoubleClickInternal() => Task.FromResult(EDoubleClickResult.ShowDetails);

        public virtual Task<bool> deleteItem(DeletionContext context) => Task.FromResult(false);
    }

    public abstract class AbstractExplorerBranch : AbstractExplorerItem
    {
        private readonly List<AbstractGuiExplorerNode> nodes = new List<AbstractGuiExplorerNode>();

        public abstract string DisplayName { get; }
        public ReadOnlyCollection<AbstractGuiExplorerNode> Nodes => nodes.AsReadOnly();

        protected void AddNode(AbstractGuiExplorerNode node)
        {
            node.ParentBranch = this;
            nodes.Add(node);
        }

        protected void RemoveNode(AbstractGuiExplorerNode node)
        {
            node.ParentBranch = null;
            nodes.Remove(node);
        }
    }
}

namespace Lumos.GUI.Windows
{
    public class PEManager
    {
        private static readonly PEManager instance = new PEManager();
        private readonly List<AbstractExplorerBranch> branches = new List<AbstractExplorerBranch>();

        public static PEManager getInstance() => instance;

        public IReadOnlyList<AbstractExplorerBranch> Branches => branches;

        public void registerProjectExplorerBranch(AbstractExplorerBranch branch) => branches.Add(branch);

        public void deregisterProjectExplorerBranch(AbstractExplorerBranch branch) => branches.Remove(branch);
    }
}
