/*
 * Connects a textbook (script) panel to the Lumos GUI host. On startup it creates the static
 * MainViewModel and a TextBookPanel, registers a project-explorer branch, and registers input
 * sinks for GO, GO Back, page up/down, Stop and eight style presets, each forwarding presses to
 * the view model. When a project or connection comes up, it reads the TextBookSettings.xml
 * resource into the view model, reloads the remembered book from its TextBook_<id>.json resource
 * and makes sure one live panel exists. On save, close and shutdown it writes the settings tree
 * and the current book back. Dirty follows the view model's Dirty, and a change of
 * loadedTextbookID loads that book unless settings are being read.
 */
using System;
using Lumos.GUI.Plugin;
using org.dmxc.lumos.Kernel.Resource;
using TextbookGUI.ViewModels;
using TextbookGUI.ProjectExplorer;
using Lumos.GUI.Input.v2;
using TextbookGUI.InputAssigment;
using Lumos.GUI;
using LumosProtobuf.Resource;
using Lumos.GUI.Windows;
using Lumos.GUI.Resource;
using Lumos.GUI.Run;
using System.Windows.Media;
using System.Linq;
using System.Windows;
using System.IO;
using TextbookGUI.Models;
using Lumos.GUI.Project;
using Lumos.GUI.Themes;

namespace TextbookGUI
{
    /// <summary>
    /// Turns the host's lifecycle calls into view model calls. Most overrides do nothing unless
    /// pluginrunning is true.
    /// </summary>
    public class TextbookGuiPlugin : GuiPluginBase
    {
        // Logger
        private static readonly LumosLIB.Kernel.Log.ILumosLog Log = LumosLIB.Kernel.Log.LumosLogger.getInstance("TextbookGuiPlugin");

        /// <summary>
        /// Only a cached reference. Before use it is re-read from the window manager, because a
        /// panel closed by its window's X stays listed there, disposed.
        /// </summary>
        private TextBookPanel _textBookPanel = null;
        /// <summary>
        /// ID of the book whose lines the view model holds. loadTextbookFromID compares against it
        /// to skip an unforced reload, and saves that book before switching to another.
        /// </summary>
        private string lastloadedtextbook;
        /// <summary>
        /// Null means no branch is registered. registerTextbook uses this as its guard and
        /// deregisterTextbook resets it.
        /// </summary>
        private PEBranchTemplate _textbookBranch = null;
        /// <summary>
        /// Each button field stays null until registerTextbook creates its sink, and goes back to
        /// null in deregisterTextbook, so a second registration does not add a duplicate.
        /// </summary>
        private OutputAssignmentNodeButton _outputButtonGO = null;
        private OutputAssignmentNodeButton _outputButtonGOBack = null;
        private OutputAssignmentNodeButton _outputButtonPageUp = null;
        private OutputAssignmentNodeButton _outputButtonPageDown = null;
        private OutputAssignmentNodeButton _outputButtonStop = null;
        // Array of button references
        private OutputAssignmentNodeButton[] _presetButtons;
        /// <summary>
        /// Parallel to _presetButtons: the handler at index i belongs to button i. It is kept so
        /// that exact delegate can be removed from the button later.
        /// </summary>
        private EventHandler<bool>[] _presetHandlers;

        // preset settings ressource file
        private static readonly LumosResourceMetadata TextBookSettings = new LumosResourceMetadata("TextBookSettings.xml", EResourceContentType.Unspecified);

        /// <summary>
        /// Static, so it outlives a plugin instance. It is created in startupPlugin only when null,
        /// and disposed and nulled in shutdownPlugin.
        /// </summary>
        public static MainViewModel ViewModel { get; private set; }

        /// <summary>
        /// Assembly version as a string, or null when the assembly has none. It is written into the
        /// settings and compared in checkPluginVersion.
        /// </summary>
        private string PluginVersion => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString();

        /// <summary>
        /// True between startupPlugin and shutdownPlugin. The lifecycle overrides, the settings
        /// loader and the property handler do nothing while it is false.
        /// </summary>
        private bool pluginrunning = false;
        /// <summary>
        /// Set while writeSettingsToTextbook fills the view model. Restoring loadedTextbookID then
        /// does not trigger a load through ViewModel_PropertyChanged.
        /// </summary>
        private bool _isloadingsettings = false;


        /// <summary>
        /// Version read from the settings resource; stays empty when none was stored.
        /// </summary>
        private string storedPluginVersion = "";
        /// <summary>
        /// Result of the last checkPluginVersion call.
        /// </summary>
        private bool isSameVersion = true;


        // Konstruktor
        public TextbookGuiPlugin() : base("{{0441D235-C895-45FB-97F9-756B69436FE3}}", LumosLIB.Tools.I18n.T._("Textbook")) { }

        /// <summary>
        /// Only logs; all setup happens in startupPlugin.
        /// </summary>
        protected override void initializePlugin()
        {
            Log.Info("Initialize TextbookGuiPlugin");
        }

        /// <summary>
        /// Being async void, the host's call returns at the first await, and the rest of the method
        /// continues later on the captured context.
        /// </summary>
        protected override async void startupPlugin()
        {
            // Must be set before writeSettingsToTextbook further down, whose UI-thread action
            // returns at once while this is false.
            pluginrunning = true;

            // Initialise ViewModel

            if (ViewModel == null)
            {
                ViewModel = new MainViewModel();
                // The handler turns a loadedTextbookID change into a book load and mirrors the
                // view model's Dirty into the plugin's Dirty.
                ViewModel.PropertyChanged += ViewModel_PropertyChanged;
				ViewModel.RequestClosePanel += OnRequestCloseTextbookPanel;
                // The view model starts dirty, before this handler could see it.
                Dirty = ViewModel.Dirty;
            }
            
            // Initialise Textbook Panel 

            if (_textBookPanel == null)
            {
                // The panel shares the static view model and is handed to the window manager to be
                // shown and docked.
                _textBookPanel = new TextBookPanel(ViewModel);
                WindowManager.getInstance().AddWindow(_textBookPanel);
            }


            // Register TreeViewBranch
            registerTextbook();

            // Needes for Re-Open a broken Textbook if we change the Project
            lastloadedtextbook = null;

            ViewModel.RequestClosePanel += OnRequestCloseTextbookPanel;

            var pm = ProjectManager.getInstance();

            // Reading Result blocks this thread until the host answers whether a project is open.
            var isLoaded = pm.IsProjectLoaded.Result;

            // Covers a plugin started while a project is already open. connectionEstablished and
            // loadProject run the same sequence.
            if (isLoaded == true)
            {
                ViewModel.activateTextbook();
                await ViewModel.GetCuelists();
				await ViewModel.ApplyEditWindowOption(MainViewModel.ToggleOption.Cuelist);
				// Settings must be written first, because they restore loadedTextbookID from
				// LastLoadedBook, which the next line then loads.
				writeSettingsToTextbook();
				// forceload true bypasses the already-loaded check and skips saving a previous
				// book.
				if (!string.IsNullOrEmpty(ViewModel.loadedTextbookID)) loadTextbookFromID(ViewModel.loadedTextbookID, true);
				ViewModel.OnThemeChanged(ThemeManager.getInstance(), ThemeManager.getInstance().SelectedTheme);
				ViewModel.registerAllSceneListEvents();

				// The panel is a WPF window, so it is looked up or created on the dispatcher
				// thread. An existing live panel is reused instead of adding a second one.
				await Application.Current.Dispatcher.InvokeAsync(() =>
				{
					var existing = WindowManager.getInstance().GuiWindows
						.OfType<TextBookPanel>()
						.FirstOrDefault(p => !p.IsDisposed);

					if (existing == null || existing.IsDisposed)
					{
						existing = new TextBookPanel(ViewModel);
						WindowManager.getInstance().AddWindow(existing);
					}
					_textBookPanel = existing;
				});
			}
            
            Log.Info("Startup TextbookGuiPlugin");


        }

        protected override void shutdownPlugin()
        {
            // Settings and the book are written only when something is marked dirty; otherwise
            // shutdown saves nothing.
            if (Dirty == true)
            {
                saveSettingsfromTextbook();
				if (!string.IsNullOrEmpty(lastloadedtextbook))
				{
					Log.Info("Shutdown - Save Textbook " + lastloadedtextbook);
					// Saves the view model's current lines under the ID of the book last loaded.
					saveTextbook(lastloadedtextbook);
				}
			}

            // Cleared before the view model is disposed, so the property handler and settings
            // loader ignore anything raised from here on.
            pluginrunning = false;
            Log.Info("Shutdown TextbookGuiPlugin");

            // UI aufräumen
            // A panel closed by its window's X stays listed, disposed; the live one is closed.
            _textBookPanel = WindowManager.getInstance().GuiWindows.OfType<TextBookPanel>().FirstOrDefault(p => !p.IsDisposed);
            // The lookup ignores disposed panels, so only a still-open panel is closed.
            if (_textBookPanel is not null)
            {
                _textBookPanel.Close();
                _textBookPanel = null;
            }

            if (ViewModel != null)
            {
                // Handlers are removed before Dispose so the plugin no longer reacts to this
                // instance.
                ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
                ViewModel.RequestClosePanel -= OnRequestCloseTextbookPanel;
                // ViewModel is static. The input handlers use ?. so button presses after shutdown
                // do nothing.
                // Dispose unhooks it from the host's theme and cue list events.
                ViewModel.Dispose();
                ViewModel = null; 
            }          


            // Deregister TreeViewBranch
            deregisterTextbook();

        }

        /// <summary>
        /// Creates the project-explorer branch and all input sinks once. Every button is registered
        /// with the InputManager so input can be assigned to it, and its press is routed to the
        /// matching IA method of the view model.
        /// </summary>
        private void registerTextbook()
        {
            if (_textbookBranch != null) return;
            // The branch is created and registered before any sink; writeSettingsToTextbook later
            // fills it with one node per stored book.
            _textbookBranch = new PEBranchTemplate();

            var pem = PEManager.getInstance();

            pem.registerProjectExplorerBranch(_textbookBranch);

            if (_outputButtonGO is null)
            {
                // Textbook_GO
                _outputButtonGO = new OutputAssignmentNodeButton("Textbook_GO", "GO");
                InputManager.getInstance().RegisterSink(_outputButtonGO);
                // The bool is the button's pressed state. ViewModel?. makes a press after
                // shutdown, when ViewModel is null, do nothing.
                _outputButtonGO.ValueChanged += (sender, value) => { ViewModel?.IAGoPressed(value); };
                Log.Info("Go Button registered");
            }

            if (_outputButtonGOBack is null)
            {
                // Textbook_GOBack
                _outputButtonGOBack = new OutputAssignmentNodeButton("Textbook_GOBack", "GO Back");
                InputManager.getInstance().RegisterSink(_outputButtonGOBack);
                _outputButtonGOBack.ValueChanged += (sender, value) => { ViewModel?.IAGoBackPressed(value); };
                Log.Info("Go Back Button registered");
            }

            if (_outputButtonPageUp is null)
            {
                // Textbook_Scroll Up
                _outputButtonPageUp = new OutputAssignmentNodeButton("Textbook_Scroll Up", "Page Up");
                InputManager.getInstance().RegisterSink(_outputButtonPageUp);
                _outputButtonPageUp.ValueChanged += (sender, value) => { ViewModel?.IAPageUpPressed(value); };
                Log.Info("Page Up Button registered");
            }

            if (_outputButtonPageDown is null)
            {
                // Textbook_Scroll Down
                _outputButtonPageDown = new OutputAssignmentNodeButton("Textbook_Scroll Down", "Page Down");
                InputManager.getInstance().RegisterSink(_outputButtonPageDown);
                _outputButtonPageDown.ValueChanged += (sender, value) => { ViewModel?.IAPageDownPressed(value); };
                Log.Info("Page Up Button registered");
            }

            if (_outputButtonStop is null)
            {
                // Textbook_Stop
                _outputButtonStop = new OutputAssignmentNodeButton("Textbook_Stop", "Stop");
                InputManager.getInstance().RegisterSink(_outputButtonStop);
                _outputButtonStop.ValueChanged += (sender, value) => { ViewModel?.IAStopPressed(value); };
                Log.Info("Page Up Button registered");
            }

            // preset buttons

            _presetButtons = new OutputAssignmentNodeButton[8];
            // Eight presets, matching the eight PresetSettings entries that
            // writeSettingsToTextbook always fills up to.
            _presetHandlers = new EventHandler<bool>[8];

            for (int i = 0; i < 8; i++)
            {
                // The for variable is shared across iterations, so capturing i directly would make
                // every handler see its final value 8 instead of 0 to 7.
                int index = i; // localizing variable for safe closure

                // Labels follow the default preset names: 0 gives "Style 'Command'", 1 gives
                // "Style 'Default'", 2 gives "Style 1", and 7 gives "Style 6".
                string name = i switch
                {
                    0 => "Style 'Command'",
                    1 => "Style 'Default'",
                    _ => $"Style {i - 1}"
                };

                var btn = new OutputAssignmentNodeButton(
                    $"Textbook_Preset_{i}",
                    name
                );

                // Held in a variable so the same delegate instance can be stored and later removed
                // with -=.
                EventHandler<bool> handler = (sender, value) =>
                {
                    ViewModel?.IAPresetPressed(index, value);
                };

                btn.ValueChanged += handler;

                // Registered after the handler is attached, so the sink never exists without one.
                InputManager.getInstance().RegisterSink(btn);

                _presetButtons[i] = btn;
                _presetHandlers[i] = handler;
            }
        }

        /// <summary>
        /// Plain string inequality, not an ordering: any difference, including an empty stored
        /// value or a null PluginVersion, sets isSameVersion to false.
        /// </summary>
        private void checkPluginVersion()
        {

            if (storedPluginVersion != PluginVersion)
            {
                Log.Info("stored Plugin Version is smaller then actual Plugin Version");
                isSameVersion = false;
            }
            else { isSameVersion = true; }
            


        }

        /// <summary>
        /// Removes the branch and unregisters every sink. The true flag also deletes their input
        /// assignments, so these have to be made again after a new registration.
        /// </summary>
        private void deregisterTextbook()
        {
            if (_textbookBranch != null)
            {
                var pem = PEManager.getInstance();

                pem.deregisterProjectExplorerBranch(_textbookBranch);
                _textbookBranch = null;
            }

            if (_outputButtonGO != null)
            {
                InputManager.getInstance().UnregisterSink(_outputButtonGO, true); // true = Assignments löschen
                _outputButtonGO.ValueChanged -= (sender, value) => { ViewModel?.IAGoPressed(value); };
                _outputButtonGO = null;
                Log.Info("Go Button unregistered");
            }

            if (_outputButtonGOBack != null)
            {
                InputManager.getInstance().UnregisterSink(_outputButtonGOBack, true); // true = Assignments löschen
                _outputButtonGOBack.ValueChanged -= (sender, value) => { ViewModel?.IAGoBackPressed(value); };
                _outputButtonGOBack = null;
                Log.Info("Go Back Button unregistered");
            }

            if (_outputButtonPageUp != null)
            {
                InputManager.getInstance().UnregisterSink(_outputButtonPageUp, true); // true = Assignments löschen
                _outputButtonPageUp.ValueChanged -= (sender, value) => { ViewModel?.IAPageUpPressed(value); };
                _outputButtonPageUp = null;
                Log.Info("Page Up Button unregistered");
            }

            if (_outputButtonPageDown != null)
            {
                InputManager.getInstance().UnregisterSink(_outputButtonPageDown, true); // true = Assignments löschen
                _outputButtonPageDown.ValueChanged -= (sender, value) => { ViewModel?.IAPageDownPressed(value); };
                _outputButtonPageDown = null;
                Log.Info("Page Down Button unregistered");
            }

            if (_outputButtonStop != null)
            {
                InputManager.getInstance().UnregisterSink(_outputButtonStop, true); // true = Assignments löschen
                _outputButtonStop.ValueChanged -= (sender, value) => { ViewModel?.IAStopPressed(value); };
                _outputButtonStop = null;
                Log.Info("Stop Button unregistered");
            }

            // preset buttons
            if (_presetButtons == null || _presetHandlers == null)
                return;

            // Button and handler arrays share indexes, so each button loses exactly the delegate
            // added in registerTextbook.
            for (int i = 0; i < _presetButtons.Length; i++)
            {
                var btn = _presetButtons[i];
                var handler = _presetHandlers[i];

                if (btn != null)
                {
                    if (handler != null)
                    {
                        btn.ValueChanged -= handler;
                    }

                    InputManager.getInstance().UnregisterSink(btn, true);
                }
            }

            // Nulling both arrays makes a second deregisterTextbook return at the null check
            // above.
            _presetButtons = null;
            _presetHandlers = null;
        }
        /// <summary>
        /// Ensures that the panel of the TextBook will close when we request it from the viewmodel
        /// </summary>
        private void OnRequestCloseTextbookPanel()
		{
			// The live panel is found in the window manager: a node may have opened it after the
			// last close, and one closed by its window's X stays listed, disposed.
			_textBookPanel = WindowManager.getInstance().GuiWindows.OfType<TextBookPanel>().FirstOrDefault(p => !p.IsDisposed);
			// The panel is removed from the window manager before Close, so the window manager no
			// longer lists it once it is closed.
			if (_textBookPanel is not null)
			{
                // dock manager requested remove since it's deleted
				WindowManager.getInstance().RemoveWindow(_textBookPanel);


				_textBookPanel.Close();
				_textBookPanel = null;
            }
		}

		// ##################################
		// ####### Plugin Handling ##########
		// ##################################

		public override async void connectionEstablished()
        {
            // Reconnecting while no project is loaded only logs.
            if (pluginrunning)
            {
				
				var pm = ProjectManager.getInstance();

				var isLoaded = pm.IsProjectLoaded.Result;

				if (isLoaded == true)
				{

					// Same sequence as startupPlugin: settings first, then the remembered book
					// with forceload true, theme, scene list events, and finally a live panel.
					ViewModel.activateTextbook();
					await ViewModel.GetCuelists();
					await ViewModel.ApplyEditWindowOption(MainViewModel.ToggleOption.Cuelist);
					writeSettingsToTextbook();
					if (ViewModel.loadedTextbookID != null) loadTextbookFromID(ViewModel.loadedTextbookID, true);
					ViewModel.OnThemeChanged(ThemeManager.getInstance(), ThemeManager.getInstance().SelectedTheme);
					ViewModel.registerAllSceneListEvents();

					await Application.Current.Dispatcher.InvokeAsync(() =>
					{
						var existing = WindowManager.getInstance().GuiWindows
							.OfType<TextBookPanel>()
							.FirstOrDefault(p => !p.IsDisposed);

						if (existing == null || existing.IsDisposed)
						{
							existing = new TextBookPanel(ViewModel);
							WindowManager.getInstance().AddWindow(existing);
						}
						_textBookPanel = existing;
					});
				}

			}


            Log.Info("ConnectionEstablished TextbookGuiPlugin");
        }

        public override void connectionClosing()
        {
            // The settings and the current book are saved before both IDs are cleared and the
            // textbook is deactivated.
            if (pluginrunning)
            {
                Log.Info("CloseProject TextbookGuiPlugin");
                saveSettingsfromTextbook();
                if (ViewModel.loadedTextbookID != null) saveTextbook(ViewModel.loadedTextbookID);
                // With lastloadedtextbook null, the next unforced load neither skips nor saves the
                // previous project's book.
                lastloadedtextbook = null;
                // This raises PropertyChanged, but the handler loads nothing for a null ID.
                ViewModel.loadedTextbookID = null;
                ViewModel.deactivateTextbook();
                ViewModel.deregisterAllSceneListEvents();
            }

            Log.Info("ConnectionClosing TextbookGuiPlugin");
        }

        public override async void loadProject(LumosGUIIOContext context)
		{
			// Base handling runs even when the plugin is not running.
			base.loadProject(context);
			if (pluginrunning)
            {
                checkPluginVersion();

				// Activated before the settings are read and the book is loaded below.
				ViewModel.activateTextbook();

				Log.Info("LoadProject TextbookGuiPlugin");
                // Both IDs are cleared so nothing from the previous project can be saved or
                // skipped as already loaded.
                lastloadedtextbook = null;
                ViewModel.loadedTextbookID = null;

                // Closes any live panel from the previous project; a fresh or reused one is set up
                // at the end of this method.
                OnRequestCloseTextbookPanel();
 

                // Restores presets, options, books, favourites and loadedTextbookID for the new
                // project, which the lines below then use.
                writeSettingsToTextbook();
                await ViewModel.GetCuelists();
				await ViewModel.ApplyEditWindowOption(MainViewModel.ToggleOption.Cuelist);
				// Forced, so the book named in the settings is read even if it has the same ID as
				// the last one.
				if (ViewModel.loadedTextbookID != null) loadTextbookFromID(ViewModel.loadedTextbookID, true);
                ViewModel.OnThemeChanged(ThemeManager.getInstance(), ThemeManager.getInstance().SelectedTheme);
                ViewModel.registerAllSceneListEvents();

                // The panel closed above is disposed, so the lookup finds none and a new panel is
                // added on the dispatcher thread.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var existing = WindowManager.getInstance().GuiWindows
                        .OfType<TextBookPanel>()
                        .FirstOrDefault(p => !p.IsDisposed);

                    if (existing == null || existing.IsDisposed)
                    {
                        existing = new TextBookPanel(ViewModel);
                        WindowManager.getInstance().AddWindow(existing);
                    }
                    _textBookPanel = existing;
                });


            }

        }

		/// <summary>
		/// Both the base save and the textbook save are skipped while the plugin is not running.
		/// </summary>
		public override void saveProject(LumosGUIIOContext context)
		{
			if (pluginrunning)
			{
				base.saveProject(context);

				saveSettingsfromTextbook();
				// The book goes to its own JSON resource; the settings only keep its ID under
				// LastLoadedBook.
				if (ViewModel.loadedTextbookID != null) saveTextbook(ViewModel.loadedTextbookID);


				// Both flags are cleared. Clearing ViewModel.Dirty raises PropertyChanged, which
				// copies false into Dirty again.
				Dirty = false;
				ViewModel.Dirty = false;

				Log.Info("SaveProject TextbookGuiPlugin");
			}
		}

		public override void closeProject(LumosGUIIOContext context)
		{
			if (pluginrunning)
			{
				// The settings and the book are saved before the script and favourites are
				// cleared, and scene list events are removed before the base close.
				saveSettingsfromTextbook();
				if (ViewModel.loadedTextbookID != null) saveTextbook(ViewModel.loadedTextbookID);
				ViewModel.deactivateTextbook();
				ViewModel.deregisterAllSceneListEvents();

				base.closeProject(context);

				Log.Info("CloseProject TextbookGuiPlugin");
				// Cleared after the save, so the next project starts without a remembered book.
				lastloadedtextbook = null;
				ViewModel.loadedTextbookID = null;
			}
		}
		// ############################################################

		// saves the preset settings for the textbook to a ressource file
		private void saveSettingsfromTextbook()
		{


			// The tree from readSettingsFromTextbook becomes the resource's data under the
			// settings file name that writeSettingsToTextbook loads.
			LumosResource file = new LumosResource(TextBookSettings.Name, readSettingsFromTextbook());

			ResourceManager.getInstance().SaveResource(EResourceType.RtUnspecified, file);

			Log.Info("saved Textbook Settings");
		}

		/// <summary>
		/// The resource name is built from the ID, for example "abc" gives "TextBook_abc.json".
		/// This is the same name loadTextbookFromID reads.
		/// </summary>
		private void saveTextbook(string id)
		{
			// Saved as plain text holding the JSON from ExportFormattedJson, encoded as UTF-8
			// below.
			LumosResourceMetadata md = new LumosResourceMetadata("TextBook_" + id + ".json", EResourceContentType.PlainText);

			// Textinhalt als Stream gewinnen
			using (var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(ViewModel.ExportFormattedJson())))
			{
				// Saved inside the using block, while the stream is still open.
				LumosResource resource = new LumosResource(md.Name, stream);
				ResourceManager.getInstance().SaveResource(EResourceType.RtUnspecified, resource);
			}

            Log.Info("Saved Textbook" + id);
		}

		// builds the settings tree from the textbook
		private ManagedTreeItem readSettingsFromTextbook()
		{
			// Returns null when there is no view model; saveSettingsfromTextbook then hands that
			// null to the resource.
			if (ViewModel == null) return null;

			//Root
			ManagedTreeItem item = new ManagedTreeItem("TextBookSettings.xml");

				// The nodes built inside the PresetSettings block below, including scroll offset,
				// cue behaviour, start behaviour, last book, version and edit mode, are written
				// only when PresetSettings is not null.
				ManagedTreeItem presets = new ManagedTreeItem("Presets");
				ManagedTreeItem books = new ManagedTreeItem("Books");
				ManagedTreeItem favorites = new ManagedTreeItem ("Favorites");

					if (ViewModel.PresetSettings != null)
					{
						foreach (var preset in ViewModel.PresetSettings)
						{
							ManagedTreeItem presetitem = new ManagedTreeItem(preset.Name);
							// Keys must match the ones writeSettingsToTextbook reads, spelling
							// included ("Alligment").
							presetitem.setValue("Alligment", preset.Aligment);

							presetitem.setValue("Bold", preset.IsBold);
							presetitem.setValue("Italic", preset.IsItalic);
							presetitem.setValue("Fontsize", preset.FontSize);
							// Colours are stored as their string form and parsed back with
							// ColorConverter when loading. Where the Dark theme shows LightGray in
							// place of a black pick, Black is stored.
							presetitem.setValue("ForegroundColor", (preset.ForegroundColor == Colors.LightGray && preset.ChoosenForegroundColor == Colors.Black ? Colors.Black : preset.ForegroundColor).ToString());
							presetitem.setValue("BackgroundColor", preset.BackgroundColor.ToString());
							// The stored index is independent of list position; the loader reads
							// it back into PresetIndex.
							presetitem.setValue("Index", preset.PresetIndex);
							presetitem.setValue("IsNameEdit", preset.IsNameEditable);
							// Stored as the family source string, which the loader passes back to
							// the FontFamily constructor.
							presetitem.setValue("FontFamily", preset.FontFamily.ToString());
							presetitem.setValue("ParagraphStyleID", preset.ParagraphStyleID.ToString());
							
							presets.AddChild(presetitem);
						}

						// Added only after all presets, so the Presets node holds every entry in
						// list order.
						item.AddChild(presets);

				    	ManagedTreeItem offsetOption = new ManagedTreeItem("ScrollOffset");
				    	offsetOption.setValue("Offset", ViewModel.OffsetOption);

				    	item.AddChild(offsetOption);

						ManagedTreeItem behaviorOption = new ManagedTreeItem("CueBehavior");
						// Enums are stored by name and read back with Enum.TryParse.
						behaviorOption.setValue("CueBehavior", ViewModel.cueBehaviorOption.ToString());
						item.AddChild(behaviorOption);

						ManagedTreeItem startbehaviorOption= new ManagedTreeItem("CueStartBehavior");
						startbehaviorOption.setValue("CueStartBehavior", ViewModel.cueStartBehaviorOption.ToString());
						item.AddChild(startbehaviorOption);

						ManagedTreeItem lastloadedbook = new ManagedTreeItem("LastLoadedBook");
						// May be null when no book has been loaded.
						lastloadedbook.setValue("LastLoadedBook",lastloadedtextbook);
						item.AddChild(lastloadedbook);

				    	ManagedTreeItem version = new ManagedTreeItem("PluginVersion");
				    	version.setValue("PluginVersion", PluginVersion);
				    	item.AddChild(version);

				ManagedTreeItem editmode = new ManagedTreeItem("EditMode");
				// Stored as a bool, read back with getValue<bool>; a missing node makes the loader
				// default to true.
				editmode.setValue("EditMode", ViewModel.IsEditOption);
				item.AddChild(editmode);
			}

			if (ViewModel.Booklist != null)
					{
						foreach (var book in ViewModel.Booklist)
						{
							// The book name becomes the node name, which the loader reads back
							// through bookitem.Name.
							ManagedTreeItem bookitem = new ManagedTreeItem(book.BookName);
							bookitem.setValue("ID", book.BookID);

							books.AddChild(bookitem);
							
						}
						item.AddChild(books);
					}

			if (ViewModel.Favorites != null)
					{

						foreach (var fav in ViewModel.Favorites)
						{
							// Every favourite node has the same name; the loader walks the
							// children and does not look at their names.
							ManagedTreeItem favitem = new ManagedTreeItem("Favorite");

							favitem.setValue("Name", fav.Name);
							// A missing display name is stored as the plain name, so a reload
							// never yields a null DisplayName.
							if (fav.DisplayName != null) favitem.setValue("DisplayName", fav.DisplayName);
							else favitem.setValue("DisplayName", fav.Name);
							favitem.setValue("CueType", fav.CueType);
							favitem.setValue("CueListID", fav.CueListID);
							favitem.setValue("CueID", fav.CueID);
							favitem.setValue("Number", fav.Number);
							// Stored by enum name; an unknown name falls back to Go_GoTo when
							// loading.
							favitem.setValue("CueOption", fav.CueOption.ToString());

							favorites.AddChild(favitem);
						}
						item.AddChild(favorites);
					}

			return item;
		}

		//loads the Presetsettings

		private void writeSettingsToTextbook()
		{

            // Runs the whole load on the UI thread and blocks until it finishes, since it changes
            // view model collections.
            UpdatePresetsOnUIThread(() =>
            {
                // Checked inside the action because it may run after the caller's own checks.
                if (!pluginrunning)
                    return;

                // Raised before loadedTextbookID is restored, so the property handler returns
                // early during the load.
                _isloadingsettings = true;

                // Each node stays null when the resource or that child is missing; the code below
                // then applies defaults or keeps current values.
                ManagedTreeItem presets = null;
                ManagedTreeItem offset = null;
                ManagedTreeItem books = null;
                ManagedTreeItem favorites = null;
                ManagedTreeItem cueBehavior = null;
                ManagedTreeItem startBehavior = null;
                ManagedTreeItem lastloaded = null;
                ManagedTreeItem version = null;
                ManagedTreeItem editmode = null;

				if (ResourceManager.getInstance().ExistsResource(EResourceType.RtUnspecified, TextBookSettings, EIOFlags.Nothing))
                {
                    LumosResource file = ResourceManager.getInstance().TryLoadResource(EResourceType.RtUnspecified, TextBookSettings, EIOFlags.Nothing);
                    // The stored tree has the layout built by readSettingsFromTextbook.
                    ManagedTreeItem item = file.ManagedData;

                    presets = item.GetChild("Presets");
                    offset = item.GetChild("ScrollOffset");
                    books = item.GetChild("Books");
                    favorites = item.GetChild("Favorites");
                    cueBehavior = item.GetChild("CueBehavior");
                    startBehavior = item.GetChild("CueStartBehavior");
                    lastloaded = item.GetChild("LastLoadedBook");
                    version = item.GetChild("PluginVersion");
                    editmode = item.GetChild("EditMode");
                }

                if (cueBehavior != null)
                {
                    var behavior = cueBehavior.getValue<string>("CueBehavior");

                    // A stored name that does not parse leaves the current option unchanged; only
                    // a missing node resets it to wait.
                    if (Enum.TryParse(behavior, out MainViewModel.CueBehavior result))
                    {
                        ViewModel.cueBehaviorOption = result;
                    }
                }
                else
                {
                    ViewModel.cueBehaviorOption = MainViewModel.CueBehavior.wait;
                }

                if (startBehavior != null)
                {
                    var s_behavior = startBehavior.getValue<string>("CueStartBehavior");

                    if (Enum.TryParse(s_behavior, out Lineoption s_result))
                    {
                        ViewModel.cueStartBehaviorOption = s_result;
                    }
                }
                else
                {
                    // Default when no start behaviour is stored; an unparseable value keeps the
                    // current one.
                    ViewModel.cueStartBehaviorOption = Lineoption.Go_GoTo;
                }

                // There is no else branch, so a missing offset keeps the view model's current
                // value.
                if (offset != null)
                {
                    ViewModel.OffsetOption = offset.getValue<int>("Offset");
                }

                if (editmode != null)
                {
                    ViewModel.IsEditOption = editmode.getValue<bool>("EditMode");
                }
                else
                {
                    // Edit mode defaults to on when the settings hold no value for it.
                    ViewModel.IsEditOption = true;
                }

                if (version != null)
                {
                    // With no stored version, the previous value is kept.
                    storedPluginVersion = version.getValue<string>("PluginVersion");
                }

                if (lastloaded != null)
                {
                    lastloadedtextbook = lastloaded.getValue<string>("LastLoadedBook");
                    // Set while _isloadingsettings is true, so the handler does not load the book
                    // here; callers load it themselves with forceload true.
                    ViewModel.loadedTextbookID = lastloaded.getValue<string>("LastLoadedBook");
                }

                // Load Textbooks

                // The book list and the branch start empty, so no book of another project stays.
                // Each stored book is added as a node in the project explorer branch.
                ViewModel.Booklist.Clear();
                // Requires registerTextbook to have run, since _textbookBranch is dereferenced
                // here.
                _textbookBranch.RemoveAllNodes();
                if (books != null)
                {
                    foreach (ManagedTreeItem bookitem in books.Children)
                    {
                        string name = bookitem.Name;
                        string id = bookitem.getValue<string>("ID");

                        // The view model list and the explorer branch receive the same ID and name
                        // for each book.
                        ViewModel.AddOrUpdateBook(id, name);
                        _textbookBranch.AddTemplateNode(id, name);
                    }
                }

                // Load Favorites

                ViewModel.Favorites.Clear();

                if (favorites != null)
                {

                    foreach (ManagedTreeItem favoriteitem in favorites.Children)
                    {
                        string name = favoriteitem.getValue<string>("Name");
                        string displayname = favoriteitem.getValue<string>("DisplayName");
                        // Favourites without a display name show their plain name.
                        if (displayname is null) displayname = name;

                        string type = favoriteitem.getValue<string>("CueType");
                        string listid = favoriteitem.getValue<string>("CueListID");
                        string cueid = favoriteitem.getValue<string>("CueID");
                        // Read as uint; a missing value comes back as whatever default getValue
                        // returns.
                        uint number = favoriteitem.getValue<uint>("Number");

                        // Used when the option is missing or its name does not parse.
                        Lineoption option = Lineoption.Go_GoTo;

                        var loption = favoriteitem.getValue<string>("CueOption");

                        if (Enum.TryParse(loption, out Lineoption lresult))
                        {
                            option = lresult;
                        }

                        // Every restored favourite is marked with ListType "favorite".
                        ViewModel.Favorites.Add(new CuesFormat
                        {
                            Name = name,
                            DisplayName = displayname,
                            ListType = "favorite",
                            CueType = type,
                            CueListID = listid,
                            CueID = cueid,
                            Number = number,
                            CueOption = option
                        });

                    }
                }


                // Load Presetsettings

                int index = 0;
                // Cleared so only the stored presets plus the defaults below end up in the list;
                // index counts the stored entries.
                ViewModel.PresetSettings.Clear();
                if (presets != null)
                {

                    // Stored presets fill positions in order. FunctionKey is position plus 2, so
                    // the first stored preset gets 2 and the eighth gets 9.
                    foreach (ManagedTreeItem presetitem in presets.Children)
                    {
                        string name = presetitem.Name;
                        string alignment = presetitem.getValue<string>("Alligment");
                        double fsize = presetitem.getValue<double>("Fontsize");
                        bool isbold = presetitem.getValue<bool>("Bold");
                        // PresetIndex is taken from the stored value, not from the position in the
                        // list.
                        byte presetindex = presetitem.getValue<byte>("Index");
                        bool isnameEditable = presetitem.getValue<bool>("IsNameEdit");
                        string fontfamilystr = presetitem.getValue<string>("FontFamily");

    
                        // Colours default to black when the stored value is absent.
                        System.Windows.Media.Color fore = System.Windows.Media.Colors.Black;
                        System.Windows.Media.Color back = System.Windows.Media.Colors.Black;

                        // Calibri is used when no family is stored.
                        FontFamily fontfamily = new FontFamily("Calibri");

                        if (fontfamilystr != null) fontfamily = new FontFamily(fontfamilystr);

                        bool isitalic = false;
                        // Italic is read only when the value exists; otherwise it stays false.
                        if (presetitem.hasValue<bool>("Italic"))   isitalic = presetitem.getValue<bool>("Italic");

                        var p_styleid = presetitem.getValue<string>("ParagraphStyleID");
                        // A missing paragraph style ID becomes the empty string.
                        if (p_styleid is null) p_styleid = "";

                        // ColorConverter parses the string form that Color.ToString wrote, for
                        // example "#FF000000" for black.
                        if (presetitem.hasValue<string>("ForegroundColor"))   fore = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(presetitem.getValue<string>("ForegroundColor"));
                        if (presetitem.hasValue<string>("BackgroundColor"))   back = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(presetitem.getValue<string>("BackgroundColor"));


                    // The chosen foreground starts equal to the stored foreground.
                    ViewModel.PresetSettings.Add(new PresetSettingsFormat
                        {
                            Name = name,
                            Aligment = alignment,
                            FontSize = fsize,
                            IsBold = isbold,
                            IsItalic = isitalic,
                            ForegroundColor = fore,
                            ChoosenForegroundColor = fore,

                            BackgroundColor = back,
                            FunctionKey = index + 2,
                            PresetIndex = presetindex,
                            IsNameEditable = isnameEditable,
                            FontFamily = fontfamily,
                            ParagraphStyleID = p_styleid
                        });

                        // Counts positions, so the fill loop below knows how many presets already
                        // exist.
                        index++;
                    }
                   
                }


				// Tops the list up to eight. With nothing stored, 0 is Command and 1 is Default.
				// With three stored, positions 3 to 7 become "Style 2" to "Style 6". With eight or
				// more stored, nothing is added.
				while (index < 8) 
                {
					// Only reached when no presets were stored, since one stored preset already
					// moves index past 0.
					if (index == 0)
					{
						ViewModel.PresetSettings.Add(new PresetSettingsFormat
						{
							Name = "Command",
							Aligment = "left",
							FontSize = 14,
							IsBold = false,
							IsItalic = false,
							ForegroundColor = System.Windows.Media.Colors.White,
							BackgroundColor = System.Windows.Media.Colors.DarkRed,
							FunctionKey = index + 2,
							PresetIndex = (byte)index,
							IsNameEditable = false,
							FontFamily = new FontFamily("Calibri"),
							ParagraphStyleID = "Command"
						});
					}
					else if (index == 1)
					{
						// Preset 1 is the style loadTextbookFromID applies to the Start line of a
						// new book.
						ViewModel.PresetSettings.Add(new PresetSettingsFormat
						{
							Name = "Default",
							Aligment = "left",
							FontSize = 14,
							IsBold = false,
							IsItalic = false,
							ForegroundColor = System.Windows.Media.Colors.Black,
							BackgroundColor = System.Windows.Media.Colors.Transparent,
							FunctionKey = index + 2,
							PresetIndex = (byte)index,
							IsNameEditable = false,
							FontFamily = new FontFamily("Calibri"),
							ParagraphStyleID = "Default"
						});
					}
					else ViewModel.PresetSettings.Add(new PresetSettingsFormat
					{
						Name = "Style " + (index - 1).ToString(),
						Aligment = "left",
						FontSize = 14,
						IsBold = false,
						IsItalic = false,
						ForegroundColor = System.Windows.Media.Colors.Black,
						BackgroundColor = System.Windows.Media.Colors.Transparent,
						FunctionKey = index + 2,
						PresetIndex = (byte)index,
						IsNameEditable = true,
						FontFamily = new FontFamily("Calibri")
					});

					// Each added default advances index, which also gives the next FunctionKey and
					// PresetIndex.
					index++;
				}


                // Cleared only after every collection is filled, so changes raised during the load
                // are ignored by the handler.
                _isloadingsettings = false;
            });
             
        }

        /// <summary>
        /// Loads a book's lines from its JSON resource, or starts a one-line book when none exists.
        /// Unforced calls skip a reload of the same ID and save the previously loaded book first.
        /// Forced calls, used when restoring from settings, do neither.
        /// </summary>
        public void loadTextbookFromID(string id, bool forceload)
        {
            // Example: with lastloadedtextbook "abc", an unforced call for "abc" only logs, while
            // a forced call reloads it.
            if (id == lastloadedtextbook&& forceload==false)
            {
                Log.Info("Textbook " + id + " is already loaded, no Reload");
            }
            else
            {
                //if we load a textbook and there is a lastloadedtextbook saved it should be saved as well, else we will lost our last edit thats totally undesired
                if (!string.IsNullOrEmpty(lastloadedtextbook) && forceload == false)
                {

                    // Saves the book being left, so its edits are kept before its lines are
                    // replaced.
                    saveTextbook(lastloadedtextbook);
                }
                // Every actual load marks the plugin dirty, so settings and book are written on
                // shutdown.
                Dirty = true;
                // Same name pattern saveTextbook writes: TextBook_<id>.json.
                LumosResourceMetadata md = new LumosResourceMetadata("TextBook_" + id + ".json", EResourceContentType.PlainText);

                if (ResourceManager.getInstance().ExistsResource(EResourceType.RtUnspecified, md, EIOFlags.Nothing))
                {
                    LumosResource file = ResourceManager.getInstance().TryLoadResource(EResourceType.RtUnspecified, md, EIOFlags.Nothing);

                    // TextStream abrufen

                    string content;

                    // The resource stream is copied into memory and decoded as UTF-8 into one
                    // string for the JSON loader.
                    using (var ms = new MemoryStream())
                    {
                        file.DataStream.CopyTo(ms);
                        // Rewinds after the copy; otherwise the reader would start at the end and
                        // read nothing.
                        ms.Position = 0;

                        using (var reader = new StreamReader(ms, System.Text.Encoding.UTF8))
                        {
                            content = reader.ReadToEnd();
                        }
                    }

                    ViewModel.LoadFromFormattedJson(content);
                    // The first line becomes active after loading.
                    ViewModel.ActiveLine = 0;
                    Log.Info("Textbook " + id + " loaded");
                }
                else
                {
                    // Line events are removed before the lines are cleared and replaced.
                    ViewModel.deregisterAllLinesEvents();
                    ViewModel.Lines.Clear();
                    // Styled from PresetSettings[1], which exists because writeSettingsToTextbook
                    // fills the list to eight entries.
                    ViewModel.Lines.Add(new LineFormat
                    {
                        Text = "Start",
                        Aligment = ViewModel.PresetSettings[1].Aligment,
                        FontSize = ViewModel.PresetSettings[1].FontSize,
                        Background = ViewModel.PresetSettings[1].BackgroundBrush,
                        Foreground = ViewModel.PresetSettings[1].ForegroundBrush,
                        IsBold = ViewModel.PresetSettings[1].IsBold,
                        IsItalic = ViewModel.PresetSettings[1].IsItalic,
                        FontFamily = ViewModel.PresetSettings[1].FontFamily,
                        StyleIndex = 1,
                    });

                    ViewModel.ActiveLine = 0;
                }
                // Recorded in both branches, so a later unforced call for the same ID is skipped.
                lastloadedtextbook = id;
            }
        }

        /// <summary>
        /// Runs the action directly when already on the UI thread, otherwise via a blocking Invoke.
        /// If Application.Current is null, the action does not run at all.
        /// </summary>
        private void UpdatePresetsOnUIThread(Action action)
        {
            if (Application.Current?.Dispatcher?.CheckAccess() == true)
            {
                action();
            }
            else
            {
                Application.Current?.Dispatcher?.Invoke(action);
            }
        }

        /// <summary>
        /// Reacts to two properties: a new loadedTextbookID loads that book, and Dirty is copied to
        /// the plugin's Dirty.
        /// </summary>
        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.loadedTextbookID))
            {
				// The value is read and written to debug output before the guards, so it appears
				// even when no load follows.
				var bookId = ViewModel.loadedTextbookID;
				System.Diagnostics.Debug.WriteLine(bookId);

                // While settings are loading, the restored ID is loaded by the caller with
                // forceload true instead.
                if (_isloadingsettings) return;
                if (!pluginrunning) return;

                Log.Info($"loadedTextbookID changed to {bookId}");
                // A null or empty ID, as set when a project closes, loads nothing.
                if (!String.IsNullOrEmpty(bookId))
				{
					// Unforced, so the previous book is saved and reselecting the current book
					// does not reload it.
					loadTextbookFromID(bookId, false);
				    ViewModel.activateTextbook();
			    }
				
            }

            if (e.PropertyName == nameof(MainViewModel.Dirty))
            {
                // Keeps the host's dirty flag in step with the view model; this runs even while
                // the plugin is not running.
                Dirty = ViewModel.Dirty;
            }
        }

	}
}
