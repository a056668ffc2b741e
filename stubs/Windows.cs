// Stand-in for the host program's windows and themes: a tool window is a plain Windows Forms
// window, shown on its own instead of docked, and the selected theme can be switched.
using System;
using System.Collections.Generic;
using System.Linq;
using Lumos.GUI.BaseWindow;
using Lumos.GUI.Themes;
using LumosLIB.GUI.Windows;

namespace LumosLIB.GUI.Windows
{
    public enum MenuType
    {
        Example,
        UserCreated
    }
}

namespace Lumos.GUI.BaseWindow
{
    public class ToolWindow : System.Windows.Forms.Form
    {
        private string tabText;

        public MenuType MainFormMenu { get; set; }
        public string MenuIconKey { get; set; }

        /// <summary>The tab's title; the stand-in shows it as the window's title.</summary>
        public string TabText
        {
            get => tabText;
            set
            {
                tabText = value;
                Text = value;
            }
        }

        public virtual void OnThemeChanged(IGUITheme theme)
        {
        }
    }
}

namespace Lumos.GUI
{
    public class WindowManager
    {
        private static readonly WindowManager instance = new WindowManager();
        private readonly List<ToolWindow> windows = new List<ToolWindow>();

        public static WindowManager getInstance() => instance;

        public IEnumerable<ToolWindow> GuiWindows => windows.ToList();

        public void AddWindow(ToolWindow window) => windows.Add(window);

        public void RemoveWindow(ToolWindow window) => windows.Remove(window);

        public void ShowWindow(ToolWindow window) => window.Show();
    }
}

namespace Lumos.GUI.Themes
{
    public interface IGUITheme
    {
        string Name { get; }
    }

    public class GUITheme : IGUITheme
    {
        public GUITheme(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class ThemeManager
    {
        private static readonly ThemeManager instance = new ThemeManager();
        private IGUITheme selectedTheme = new GUITheme("Default");

        public static ThemeManager getInstance() => instance;

        public event EventHandler<IGUITheme> ThemeChanged;

        /// <summary>Switching the theme tells every listener and every tool window.</summary>
        public IGUITheme SelectedTheme
        {
            get => selectedTheme;
            set
            {
                selectedTheme = value;
                ThemeChanged?.Invoke(this, value);
                foreach (var window in WindowManager.getInstance().GuiWindows)
                    window.OnThemeChanged(value);
            }
        }
    }
}
