namespace FileAuthorityDesigner.StartCommand
{
    /// <summary>
    /// The form that runs a parsed command line (CommandExecutor.Execute): a GuiSettingCommand or an
    /// OutputAuthorityCommand. True when the command ran in console mode, false to go on as the GUI.
    /// </summary>
    internal interface ICommandHost
    {
        bool ExecuteCommand(object command);
    }
}
