namespace inReach.Sync.Utils
{
    public static partial class MacOSScriptExecutor
    {
    }
}
