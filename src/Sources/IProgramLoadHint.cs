namespace TelreLia.MediaNode.Sources;

/// <summary>
/// Optional capability for sources: the runtime tells the source what the current program
/// actually consumes, so it can avoid work for tracks that aren't used.
/// </summary>
public interface IProgramLoadHint
{
    /// <summary>
    /// Tells the source which tracks the program currently needs.
    /// </summary>
    void SetProgramDemand(bool video, bool audio);
}
