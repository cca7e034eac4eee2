// Stand-in for the front vendor's cloud transport API, which is not to be had here: a loopback
// server written from what TransportApiClient sends and reads. It gives tokens for the API key it
// was started with and, as the cloud commands the terminal, closes a delivered delivery of its
// organization in the in-memory front; a command's state is InProgress when first asked, then
// Success, or Error with the reason.
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;

namespace Stubs
{
    public class TransportServer : StubServer
    {
        private readonly string _apiKey;
        private readonly Guid _organizationId;
        private readonly Front _front;
        private readonly Dictionary<Guid, (int polls, string error)> _commands = new Dictionary<Guid, (int, string)>();

        public TransportServer(string url, string apiKey, Guid organizationId, Front front) : base(url)
        {
            _apiKey = apiKey;
            _organizationId = organizationId;
            _front = front;
        }

        protected override (int status, object body) Handle(HttpListenerRequest request, string path, string body)
        {
            var json = JObject.Parse(body);
            if (path == "api/1/access_token")
            {
                if ((string)json["apiLogin"] != _apiKey)
                    return (401, new { errorDescription = $"Login {json["apiLogin"]} is not authorized." });
                return (200, new { correlationId = Guid.NewGuid(), token = NewToken() });
            }
            if (!Authorized(request))
                return (401, new { errorDescription = "The token is not valid." });
            if (path == "api/1/deliveries/close")
            {
                string error = null;
                try
                {
                    if ((Guid)json["organizationId"] != _organizationId)
                        throw new InvalidOperationException($"Organization {json["organizationId"]} is not found");
                    _front.CloseDelivery((Guid)json["orderId"]);
                }
                catch (Exception e)
                {
                    error = e.Message;
                }
                var correlationId = Guid.NewGuid();
                _commands[correlationId] = (0, error);
                return (200, new { correlationId });
            }
            var id = (Guid)json["correlationId"];
            if (path != "api/1/commands/status" || !_commands.TryGetValue(id, out var command))
                return (404, new { errorDescription = "Not found." });
            _commands[id] = (command.polls + 1, command.error);
            if (command.polls == 0)
                return (200, new { state = "InProgress" });
            if (command.error == null)
                return (200, new { state = "Success" });
            return (200, new { state = "Error", exception = new { message = command.error } });
        }
    }
}
