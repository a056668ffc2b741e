// Stand-in for the host program's protocol types (LumosProtobuf) that the plug-in uses.
namespace LumosProtobuf
{
    public class ParameterCategory
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public enum EChangeType
    {
        Added,
        Deleted
    }
}

namespace LumosProtobuf.Input
{
    public enum EWellKnownInputType
    {
        EIT_ENABLED
    }
}

namespace LumosProtobuf.Resource
{
    public enum EResourceType
    {
        RtUnspecified,
        Textbook
    }

    public enum EResourceContentType
    {
        Unspecified,
        PlainText,
        Generic
    }
}
