using System;
using System.Linq;
using System.Windows;
using Lumos.GUI;
using Lumos.GUI.Cuelist;
using Lumos.GUI.Facade.SceneList;
using Lumos.GUI.Project;
using Lumos.GUI.Windows;
using Lumos.GUI.Windows.ProjectExplorer;
using TextbookGUI;

namespace TextbookExample
{
    /// <summary>
    /// Does what the host program does with the plug-in: opens a project with two cue lists,
    /// starts the plug-in, adds a textbook through the explorer branch, opens it and runs the
    /// message loop until the panel is closed.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

            ProjectManager.getInstance().ProjectLoaded = true;
            var songs = new SceneList("1", "Songs", 1);
            songs.AddScene("1-1", "Intro");
            songs.AddScene("1-2", "Verse");
            songs.AddScene("1-3", "Finale");
            var stage = new SceneList("2", "Stage", 2);
            stage.AddScene("2-1", "Blackout");
            stage.AddScene("2-2", "Full light");
            CuelistManager.getInstance().AddSceneList(songs);
            CuelistManager.getInstance().AddSceneList(stage);

            var plugin = new TextbookGuiPlugin();
            plugin.Initialize();
            plugin.Startup();

            var branch = PEManager.getInstance().Branches.Single();
            branch.MenuItems.Single().Click();
            var node = branch.Nodes.Last();
            _ = node.nodeDoubleClick();

            WindowManager.getInstance().GuiWindows.Single().FormClosed += (sender, e) => app.Shutdown();
            app.Run();
        }
    }
}
