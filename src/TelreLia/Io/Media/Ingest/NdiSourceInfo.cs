namespace TelreLia.Io.Media.Ingest;

/// <summary>An NDI source seen by discovery: its NDI name and, when the runtime reports one, its address.</summary>
public sealed record NdiSourceInfo(string Name, string? UrlAddress);
