/*
 * Settings for the OSC UDP listener: off unless enabled, port 8000, bound to loopback by default.
 */
namespace TelreLia.MediaNode.Osc;

/// <summary>OSC/UDP listener settings.</summary>
public sealed class OscListenOptions
{
    public const int DefaultPort = 8000;

    public bool Enabled { get; init; }
    public int Port { get; init; } = DefaultPort;
    public string BindAddress { get; init; } = "127.0.0.1";
}
