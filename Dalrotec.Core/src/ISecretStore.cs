namespace Dalrotec.Core;

/// <summary>
/// Holds the refresh token.
/// </summary>
public interface ISecretStore
{
    /// <summary>
    /// Returns null when nothing is stored.
    /// </summary>
    string? Load();

    void Save(string value);

    void Clear();
}
