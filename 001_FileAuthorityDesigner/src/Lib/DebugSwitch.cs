namespace FileAuthorityDesigner.Lib
{
    /// <summary>
    /// A static field, not a const, so it can be switched at run time.
    /// </summary>
    internal static class DebugSwitch
    {
        //
        // Because the execution timing changes depending on whether the asynchronous processing is done or not, please select when checking operation.
        //
        public static bool IsAsynchronous = true;  // true:Asynchronous processing / false: synchronous processing
    }
}
