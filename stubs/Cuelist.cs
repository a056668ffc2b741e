// Stand-in for the host program's cue lists: the lists that the host adds answer the look-ups,
// and go, stop, goTo and goNext are written to the log instead of running a show.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lumos.GUI.Facade.Scene;
using Lumos.GUI.Facade.SceneList;
using LumosLIB.Kernel.Log;
using LumosProtobuf;

namespace Lumos.GUI.Facade.Scene
{
    public interface ISceneFacade
    {
        string Name { get; }
        string ID { get; }
        int SceneIndex { get; }
        string ParentContainerID { get; }
        event EventHandler<string> NameChanged;
        event EventHandler<int> IndexChanged;
    }
}

namespace Lumos.GUI.Facade.SceneList
{
    public interface ISceneListFacade
    {
        string Name { get; }
        string ID { get; }
        int Number { get; }
        IEnumerable<ISceneFacade> Scenes { get; }
        Task go();
        Task stop();
        Task goTo(int sceneIndex);
        Task goNext(int sceneIndex);
        event EventHandler<SceneEventArgs> SceneAdded;
        event EventHandler<SceneEventArgs> SceneRemoved;
        event EventHandler<string> NameChanged;
        event EventHandler<SceneReplacedEventArgs> SceneReplaced;
    }

    public class SceneEventArgs : EventArgs
    {
        public SceneEventArgs(string cueID)
        {
            CueID = cueID;
        }

        public string CueID { get; }
    }

    public class SceneReplacedEventArgs : EventArgs
    {
        public SceneReplacedEventArgs(string oldCueID, string newCueID)
        {
            OldCueID = oldCueID;
            NewCueID = newCueID;
        }

        public string OldCueID { get; }
        public string NewCueID { get; }
    }

    /// <summary>A cue list that the host sets up.</summary>
    public class SceneList : ISceneListFacade
    {
        private static readonly ILumosLog Log = LumosLogger.getInstance("Cuelist");
        private readonly List<Scene> scenes = new List<Scene>();

        public SceneList(string id, string name, int number)
        {
            ID = id;
            Name = name;
            Number = number;
        }

        public string Name { get; }
        public string ID { get; }
        public int Number { get; }
        public IEnumerable<ISceneFacade> Scenes => scenes;

#pragma warning disable CS0067 // raised by a real host only
        public event EventHandler<SceneEventArgs> SceneRemoved;
        public event EventHandler<string> NameChanged;
        public event EventHandler<SceneReplacedEventArgs> SceneReplaced;
#pragma warning restore CS0067
        public event EventHandler<SceneEventArgs> SceneAdded;

        public void AddScene(string id, string name)
        {
            scenes.Add(new Scene(id, name, scenes.Count, ID));
            SceneAdded?.Invoke(this, new SceneEventArgs(id));
        }

        public Task go() => Run("go");
        public Task stop() => Run("stop");
        public Task goTo(int sceneIndex) => Run("goTo " + scenes[sceneIndex].Name);
        public Task goNext(int sceneIndex) => Run("goNext " + scenes[sceneIndex].Name);

        private Task Run(string command)
        {
            Log.Info(Name + ": " + command);
            return Task.CompletedTask;
        }
    }

    public class Scene : ISceneFacade
    {
        public Scene(string id, string name, int sceneIndex, string parentContainerID)
        {
            ID = id;
            Name = name;
            SceneIndex = sceneIndex;
            ParentContainerID = parentContainerID;
        }

        public string Name { get; }
        public string ID { get; }
        public int SceneIndex { get; }
        public string ParentContainerID { get; }

#pragma warning disable CS0067 // raised by a real host only
        public event EventHandler<string> NameChanged;
        public event EventHandler<int> IndexChanged;
#pragma warning restore CS0067
    }
}

namespace Lumos.GUI.Cuelist
{
    public class ScenelistChangedEventArgs : EventArgs
    {
        public ScenelistChangedEventArgs(string id, EChangeType type)
        {
            ID = id;
            Type = type;
        }

        public string ID { get; }
        public EChangeType Type { get; }
    }

    public class CuelistManager
    {
        private static readonly CuelistManager instance = new CuelistManager();
        private readonly List<ISceneListFacade> sceneLists = new List<ISceneListFacade>();

        public static CuelistManager getInstance() => instance;

        public IEnumerable<ISceneListFacade> SceneLists => sceneLists.ToList();

        public event EventHandler<ScenelistChangedEventArgs> SceneListChanged;

        public Task<ISceneListFacade> GetSceneListByID(string id) =>
            Task.FromResult(sceneLists.FirstOrDefault(l => l.ID == id));

        public Task<ISceneFacade> GetSceneByID(string sceneListID, string sceneID) =>
            Task.FromResult(sceneLists.FirstOrDefault(l => l.ID == sceneListID)?.Scenes.FirstOrDefault(s => s.ID == sceneID));

        public void AddSceneList(ISceneListFacade sceneList)
        {
            sceneLists.Add(sceneList);
            SceneListChanged?.Invoke(this, new ScenelistChangedEventArgs(sceneList.ID, EChangeType.Added));
        }
    }
}
