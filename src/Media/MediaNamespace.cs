// Sinks import this namespace for media helpers that live elsewhere; it only has to exist.
namespace TelreLia.MediaNode.Media { }
