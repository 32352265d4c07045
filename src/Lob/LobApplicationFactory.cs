/*
 * Hands out the line-of-business publisher; every call returns a new Win32ApplicationPublisher
 * sharing the Graph client and message context given to the factory.
 */
using Microsoft.Graph;
using IntunePlugin.Lob.Win32;

namespace IntunePlugin.Lob
{
    public class LobApplicationFactory
    {
        private readonly IGraphServiceClient _client;
        private readonly MessageContext _messageContext;

        public LobApplicationFactory(IGraphServiceClient client, MessageContext messageContext)
        {
            _client = client;
            _messageContext = messageContext;
        }

        public ILobApplicationPublisher CreatePublisher()
        {
            return new Win32ApplicationPublisher(_client, _messageContext);
        }
    }
}
