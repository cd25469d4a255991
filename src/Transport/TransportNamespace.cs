// OutputDelayBuffer imports this namespace; it uses nothing from it, so it only has to exist.
namespace TelreLia.MediaNode.Transport { }
