namespace LfExport.Engine;

/// <summary>The outcome recorded for one document in results.jsonl.</summary>
public enum ResultStatus { Pending = 0, Exported, Failed, AccessDenied, NotFound, Skipped, Empty, ContentError, Unclassified }

/// <summary>Where a top folder's inventory stands; a new one is Pending.</summary>
public enum TopStatus { Pending = 0, Done, DoneWithErrors, Missing }
