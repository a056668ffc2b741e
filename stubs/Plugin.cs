// Stand-in for the host program's plug-in base, project state and I/O context. The public
// methods Initialize, Startup and Shutdown are how the host runs a plug-in's lifecycle.
using System.Threading.Tasks;
using Lumos.GUI.Run;

namespace Lumos.GUI.Run
{
    public class LumosGUIIOContext
    {
    }
}

namespace Lumos.GUI.Project
{
    public class ProjectManager
    {
        private static readonly ProjectManager instance = new ProjectManager();

        public static ProjectManager getInstance() => instance;

        /// <summary>Set by the host when a project is open.</summary>
        public bool ProjectLoaded { get; set; }

        public Task<bool> IsProjectLoaded => Task.FromResult(ProjectLoaded);
    }
}

namespace Lumos.GUI.Plugin
{
    public abstract class GuiPluginBase
    {
        protected GuiPluginBase(string id, string name)
        {
        }

        /// <summary>True while the plug-in has changes that the project has not saved.</summary>
        public bool Dirty { get; set; }

        public void Initialize() => initializePlugin();
        public void Startup() => startupPlugin();
        public void Shutdown() => shutdownPlugin();

        protected abstract void initializePlugin();
        protected abstract void startupPlugin();
        protected abstract void shutdownPlugin();

        public virtual void connectionEstablished()
        {
        }

        public virtual void connectionClosing()
        {
        }

        public virtual void loadProject(LumosGUIIOContext context)
        {
        }

        public virtual void saveProject(LumosGUIIOContext context)
        {
        }

        public virtual void closeProject(LumosGUIIOContext context)
        {
        }
    }
}
