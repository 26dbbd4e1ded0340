/*
 * Contract for the WhatsApp link of a workspace: read its state, start a link, and answer from a
 * connection, each call carrying a token and workspace.
 */
namespace Prilarex.Presentation;

public interface IMelrotroWhatsApp
{
    Task<WhatsAppState> StateAsync(string token, string workspace, CancellationToken ct);
    Task<WhatsAppLink> StartLinkAsync(string token, string workspace, CancellationToken ct);

    Task AnswerFromAsync(string token, string workspace, string connectionId, CancellationToken ct);
}
