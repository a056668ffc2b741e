namespace TextbookGUI.Models
{
    /// <summary>
    /// A drop on a list: what was dropped and the index it goes in at.
    /// </summary>
    public class DropInfo
    {
        public int InsertIndex { get; set; }
        public object Data { get; set; }
    }
}
