/*
 * The answer to a sent SMS or e-mail: the server's message and the account with its new credits.
 */
namespace PelneVel.Desktop.Models;

public sealed class RemoteSendResult
{
    public string Message { get; set; } = string.Empty;
    public RemoteAccount Account { get; set; } = new();
}
