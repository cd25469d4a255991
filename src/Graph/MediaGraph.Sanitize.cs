namespace TelreLia.MediaNode.Graph;

public sealed partial class MediaGraph
{
    /// <summary>
    /// Turns a slot id into a file name: every character that is not a letter or digit becomes
    /// '_', so "in 1/a" gives "in_1_a".
    /// </summary>
    private static string Sanitize(string id) =>
        string.Create(id.Length, id, static (span, s) =>
        {
            for (var i = 0; i < s.Length; i++)
                span[i] = char.IsLetterOrDigit(s[i]) ? s[i] : '_';
        });
}
