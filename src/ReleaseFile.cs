/// <summary>
/// Holds one file's name, byte length and digest string.
/// </summary>
sealed class ReleaseFile {
    internal string Name;

    internal long Length;

    internal string Digest;
}
