// TestPatternSource imports this namespace; its pattern types live in
// TelreLia.Core.Media.TestPatterns, so this one only has to exist.
namespace TelreLia.MediaNode.Rendering { }
