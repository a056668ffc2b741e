// Stand-in for the host program's project resources: a resource is a tree of named values or a
// stream, kept in memory by name while the program runs.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LumosProtobuf.Resource;
using org.dmxc.lumos.Kernel.Resource;

namespace org.dmxc.lumos.Kernel.Resource
{
    public enum EIOFlags
    {
        Nothing
    }

    public class LumosResourceMetadata
    {
        public LumosResourceMetadata(string name, EResourceContentType contentType)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class LumosResource
    {
        private readonly byte[] data;

        public LumosResource(string name, ManagedTreeItem managedData)
        {
            Name = name;
            ManagedData = managedData;
        }

        public LumosResource(string name, Stream stream)
        {
            Name = name;
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            data = copy.ToArray();
        }

        public string Name { get; }
        public ManagedTreeItem ManagedData { get; }

        /// <summary>A new stream over the saved bytes on each read.</summary>
        public Stream DataStream => new MemoryStream(data ?? new byte[0], false);
    }

    /// <summary>A named node holding typed values and child nodes.</summary>
    public class ManagedTreeItem
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly List<ManagedTreeItem> children = new List<ManagedTreeItem>();

        public ManagedTreeItem(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public IEnumerable<ManagedTreeItem> Children => children;

        public void setValue<T>(string key, T value) => values[key] = value;

        public bool hasValue<T>(string key) => values.TryGetValue(key, out var value) && value is T;

        public T getValue<T>(string key) => values.TryGetValue(key, out var value) && value is T typed ? typed : default;

        public ManagedTreeItem GetChild(string name) => children.FirstOrDefault(c => c.Name == name);

        public void AddChild(ManagedTreeItem child) => children.Add(child);
    }
}

namespace Lumos.GUI.Resource
{
    public class ResourceManager
    {
        private static readonly ResourceManager instance = new ResourceManager();
        private readonly Dictionary<string, LumosResource> resources = new Dictionary<string, LumosResource>();

        public static ResourceManager getInstance() => instance;

        public bool ExistsResource(EResourceType type, LumosResourceMetadata metadata, EIOFlags flags) => resources.ContainsKey(metadata.Name);

        public LumosResource TryLoadResource(EResourceType type, LumosResourceMetadata metadata, EIOFlags flags) =>
            resources.TryGetValue(metadata.Name, out var resource) ? resource : null;

        public void SaveResource(EResourceType type, LumosResource resource) => resources[resource.Name] = resource;
    }
}
