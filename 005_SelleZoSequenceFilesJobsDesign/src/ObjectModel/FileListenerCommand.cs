using SelleZo.Sequence.Jobs.ObjectModel;

namespace SelleZo.Sequence.Files.Jobs.ObjectModel
{
    /// <summary>
    /// Job command that listens for files matching a pattern on a file transfer connection.
    /// </summary>
    public class FileListenerCommand : JobCommand
    {
        public string ConnectionName { get; set; }
        public string SourcePath { get; set; }
        public string SearchPattern { get; set; }
        public DuplicateDetectionMethod DuplicateDetectionMethod { get; set; }
        public AcknowledgeAction AcknowledgeAction { get; set; }
    }

    /// <summary>
    /// How a file seen before is recognised.
    /// </summary>
    public enum DuplicateDetectionMethod
    {
        None,
        FileName,
        FileNameAndSize,
        Checksum
    }

    /// <summary>
    /// What is done with a file once it has been picked up.
    /// </summary>
    public enum AcknowledgeAction
    {
        None,
        Delete,
        Move,
        Rename
    }
}
