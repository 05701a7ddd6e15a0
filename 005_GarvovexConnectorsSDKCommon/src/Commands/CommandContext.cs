/*
 * Carries one command's session id and engine call context, both set once in the constructor and
 * read-only afterwards.
 */
using IxroRa.Qvx.QvxLibrary;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    public class CommandContext : ICommandContext
    {
        public string SessionId { get; }
        public EngineCallContext EngineCallContext { get; }

        public CommandContext(string sessionId, EngineCallContext callContext)
        {
            // Checks that sessionId is non-empty before it is stored; callContext is stored
            // without any check.
            DebugHelper.Assert(!string.IsNullOrEmpty(sessionId), "CommandContext .ctor sessionId is empty." );

            this.SessionId = sessionId;
            this.EngineCallContext = callContext;
        }
    }
}
