namespace ValheimTwitch.Commands
{
    /// <summary>
    /// Outcome of running a command: a success flag plus a message. Instances come only from Ok and
    /// Fail.
    /// </summary>
    public class CommandResult
    {
        public bool Success { get; }
        public string Message { get; }

        private CommandResult(bool success, string message)
        {
            Success = success;
            Message = message;
        }

        public static CommandResult Ok(string message = "OK") => new CommandResult(true, message);
        public static CommandResult Fail(string message) => new CommandResult(false, message);
    }
}
