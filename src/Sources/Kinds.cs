namespace LfExport.Sources;

/// <summary>What an entry is, as the inventory records it.</summary>
public enum EntryKind { Unknown, Folder, Document, Shortcut }

/// <summary>Which representation of a document is exported.</summary>
public enum ExportPart { Nothing = 0, Edoc, Image }

/// <summary>How a failure is classified; the error rules map messages onto these.</summary>
public enum ErrorKind { None, SignIn, AccessDenied, NotFound, Timeout, Transient, Content, Permanent, Unreachable, Unclassified }
