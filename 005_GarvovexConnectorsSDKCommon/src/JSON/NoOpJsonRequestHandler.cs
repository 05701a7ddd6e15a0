/*
 * Handler that ignores its inputs: every request succeeds with a fresh random GUID as session id,
 * and no command is ever found, so lookups return null.
 */
using System;
using Garvovex.Connectors.SDK.Common.Commands;

namespace Garvovex.Connectors.SDK.Common.JSON
{
    public class NoOpJsonRequestHandler : IJsonRequestHandler
    {
        public DataContractResponse HandleJsonRequest(string method, string connectionString, string userId, string password, string[] parameters, IxroRa.Qvx.QvxLibrary.EngineCallContext callContext)
        {
            return new DataContractResponse
                {
                    Success = true,
                    SessionId = Guid.NewGuid().ToString()
                };
        }

        public CommandRegistration GetCommand(string commandName)
        {
            return null;
        }
    }
}
