/// <summary>
/// Fallback type for CreateProvider when no provider is configured; it stores uploads exactly like
/// UploaderFileSystemProvider.
/// </summary>
internal class DefaultUploaderProvider : GartaTra.UploaderFileSystemProvider
{
    public DefaultUploaderProvider()
    {
    }
}
