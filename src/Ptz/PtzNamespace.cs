// MediaNodeHost imports this namespace; the PTZ interface is TelreLia.MediaNode.IPtzControllable,
// so this one only has to exist.
namespace TelreLia.MediaNode.Ptz { }
