namespace Hi.MachiningProcs;

/// <summary>File names inside a result folder, as <see cref="NcResultRecorder"/> writes them.</summary>
internal static class NcResultFolderLayout
{
    public const string StorageFileName = NcResultRecorder.DatabaseFileName;
    /// <summary>The close-out WCT, whose presence marks a result that can be looked at in the document.</summary>
    public const string LookInDocumentMarkerName = NcResultRecorder.WctFileName;
    /// <summary>The luggage sidecar; a non-empty one is kept with the result.</summary>
    public const string KeepMarkerName = NcResultRecorder.LuggageFileName;
    /// <summary>The WCT's layout-read companion that a review may leave beside it.</summary>
    public const string ForLayoutReadMarkerName = NcResultRecorder.WctFileName + ".layout";
}
