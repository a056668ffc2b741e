/*
 * A dockable tool window that hosts the WPF MainControl inside a WinForms ElementHost and binds it
 * to the shared view model. The tab title follows the view model's CurrentBookName through
 * PropertyChanged. Disposing the window removes that handler. Theme changes restyle the hosted
 * control, let the dispatcher finish pending work, and then hand the theme name to the view model.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Lumos.GUI;
using Lumos.GUI.BaseWindow;
using Lumos.GUI.Themes;
using LumosLIB.GUI.Windows;
using TextbookGUI.Properties;
using TextbookGUI.ViewModels;
using TextbookGUI.Views;
using MenuType = LumosLIB.GUI.Windows.MenuType;

namespace TextbookGUI.ProjectExplorer
{
    public class TextBookPanel : ToolWindow
    {
        private readonly MainControl mainControl;
        private readonly MainViewModel viewModel;
        private ElementHost elementHost1;

        public TextBookPanel(MainViewModel vm)
        {
            // This must run first, because it creates elementHost1, which gets its Child further
            // down. The menu type and icon key it sets are then overwritten here.
            InitializeComponent();
            MainFormMenu = LumosLIB.GUI.Windows.MenuType.Example;
            MenuIconKey = "masks";
            TabText = "Textbook: " + vm.CurrentBookName;

            mainControl = new MainControl();
           
            viewModel = vm;

            viewModel.PropertyChanged += ViewModel_PropertyChanged;

            mainControl.DataContext = viewModel;

            elementHost1.Child = mainControl;
            // The window icon is built from the embedded "masks" resource bytes.
            Icon = new System.Drawing.Icon(new System.IO.MemoryStream(Resources.masks));

        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a CurrentBookName change touches the tab. For example, a change to "Act 2" sets
            // the text "Textbook: Act 2".
            if (e.PropertyName == nameof(viewModel.CurrentBookName))
            {
                TabText = "Textbook: " + viewModel.CurrentBookName;
            }
        }

        public override void OnThemeChanged(IGUITheme theme)
        {
            base.OnThemeChanged(theme);
            if (mainControl != null)
            {

                mainControl.UpdateDefaultStyle();

                mainControl.InvalidateVisual();
               
                // Each empty action is queued and waited on: first at ApplicationIdle, then at
                // Render priority. Waiting blocks until the dispatcher reaches that priority, so
                // the restyle and invalidation above are handled before ThemeName changes.
                mainControl.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
                {
                })).Wait();
                mainControl.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
                {
                })).Wait();

                viewModel.ThemeName = theme.Name;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (viewModel != null)
                {
                    // Removing the handler stops the view model from pointing at a disposed window
                    // through its PropertyChanged event.
                    viewModel.PropertyChanged -= ViewModel_PropertyChanged;
                }
               
            }
            base.Dispose(disposing);
        }



        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components = null;
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TextBookPanel));
            this.elementHost1 = new System.Windows.Forms.Integration.ElementHost();
            this.SuspendLayout();
            // 
            // elementHost1
            // 
            this.elementHost1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.elementHost1.Location = new System.Drawing.Point(0, 0);
            this.elementHost1.Name = "elementHost1";
            this.elementHost1.Size = new System.Drawing.Size(470, 377);
            this.elementHost1.TabIndex = 0;
            this.elementHost1.Text = "elementHost1";
            this.elementHost1.Child = null;
            // 
            // TextBookPanel
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(284, 264);
            this.Controls.Add(this.elementHost1);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 13F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.Location = new System.Drawing.Point(0, 0);
            this.MainFormMenu = LumosLIB.GUI.Windows.MenuType.UserCreated;
            this.MenuIconKey = "position";
            this.Name = "Textbook";
            this.TabText = "Textbook";
            this.Text = "Textbook";
            this.ResumeLayout(false);

        }

        #endregion

      
    }
}
