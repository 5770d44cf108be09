/*
 * Holds the outcome of a command as a read-only success flag and message; the constructor is
 * private, so results come only from Ok or Fail.
 */
namespace ValheimTwitch.Commands
{
    /// <summary>
    /// Immediate command result: success flag plus a message.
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

        /// <summary>
        /// When no message is passed, the result carries "OK".
        /// </summary>
        public static CommandResult Ok(string message = "OK")
        {
            return new CommandResult(true, message);
        }

        public static CommandResult Fail(string message)
        {
            return new CommandResult(false, message);
        }
    }
}
