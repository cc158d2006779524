namespace FileAuthorityDesigner.StartCommand
{
    /// <summary>
    /// What runs a command parsed from the command line (CommandExecutor.Execute).
    /// </summary>
    internal interface ICommandHost
    {
        /// <summary>Runs the command in console mode; false declines it, and the program starts as a window.</summary>
        bool ExecuteCommand(object command);
    }
}
