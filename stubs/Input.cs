// Stand-in for the host program's input assignment: sinks are kept while registered, so that the
// host can hand a value to one of them through UpdateValue.
using System.Collections.Generic;
using LumosProtobuf;
using LumosProtobuf.Input;
using org.dmxc.lumos.Kernel.Input.v2;

namespace org.dmxc.lumos.Kernel.Input.v2
{
    public abstract class AbstractInputSink
    {
        protected AbstractInputSink(string id, string name, ParameterCategory category)
        {
            ID = id;
        }

        public string ID { get; }

        public abstract EWellKnownInputType AutoGraphIOType { get; }
        public abstract object Min { get; }
        public abstract object Max { get; }

        /// <summary>Takes a value from an input; false when the value is refused.</summary>
        public abstract bool UpdateValue(object newValue);
    }
}

namespace Lumos.GUI.Input.v2
{
    public class InputManager
    {
        private static readonly InputManager instance = new InputManager();
        private readonly List<AbstractInputSink> sinks = new List<AbstractInputSink>();

        public static InputManager getInstance() => instance;

        public IReadOnlyList<AbstractInputSink> Sinks => sinks;

        public void RegisterSink(AbstractInputSink sink) => sinks.Add(sink);

        public void UnregisterSink(AbstractInputSink sink, bool removeAssignments) => sinks.Remove(sink);
    }
}
