namespace Dalrotec.Core;

public enum OutputMode
{
    Translate,
    Enhance,
}

public static class OutputModeExtensions
{
    /// <summary>
    /// Spoken language → translated language → polished language.
    /// </summary>
    public static string Value(this OutputMode mode) =>
        mode == OutputMode.Enhance ? "enhance" : "translate";
}
