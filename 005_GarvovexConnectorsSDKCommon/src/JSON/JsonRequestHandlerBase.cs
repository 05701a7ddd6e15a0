/*
 * Dispatches generic JSON requests by method name to commands that subclasses register in a shared
 * map during construction. A request drops the command name from the parameters, looks up the
 * registration, decodes credentials, builds parameters through the registration's factory and
 * executes the command, logging the outcome. Exceptions become a failed Info response whose
 * internal-error flag depends on the exception type. Connection strings are logged in full only
 * when LOG_USER_CREDENTIALS names the caller or is "*".
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Autofac;
using Garvovex.Connectors.SDK.Common.Commands;
using Garvovex.Connectors.SDK.Common.Exceptions;
using Garvovex.Connectors.SDK.Common.Logging;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.Utilities;

namespace Garvovex.Connectors.SDK.Common.JSON
{
    public abstract class JsonRequestHandlerBase : IJsonRequestHandler
    {
        /// <summary>
        /// Uses the default case-sensitive comparer, so a method must match its registered key
        /// exactly.
        /// </summary>
        protected readonly IDictionary<string, CommandRegistration> commandMap = new Dictionary<string, CommandRegistration>();
        protected TableInfoCacheService tableInfoCacheService;
        /// <summary>
        /// Read once per handler instance, so later changes to the environment variable are not
        /// seen.
        /// </summary>
        protected string logUserCredentials = string.Empty;

        /// <summary>
        /// The cache service is resolved before RegisterCommands runs, so registrations can use it;
        /// the abstract override runs before the derived constructor body, so it must not rely on
        /// fields that body sets.
        /// </summary>
        protected JsonRequestHandlerBase(IContainer container)
        {
            tableInfoCacheService = container.Resolve<TableInfoCacheService>();
            RegisterCommands(container);
            SetLogCredentials();
        }

        protected abstract void RegisterCommands(IContainer container);

        public DataContractResponse HandleJsonRequest(string method, string connectionString, string userId, string password, string[] userParameters, IxroRa.Qvx.QvxLibrary.EngineCallContext engineCallContext)
        {
            DataContractResponse response;
            try
            {
                var clientSessionId = engineCallContext.ClientSessionId;

                // Element 0 is the command name; a null array throws here and ends in the last
                // catch as an internal error.
                userParameters = userParameters.Skip(1).ToArray(); // remove the command name from the parameter array
                // Logs "NA" for an empty connection string, the real string when LogCredentials
                // allows it, otherwise "***".
                var connstr = string.IsNullOrEmpty(connectionString) ? "NA" : (LogCredentials(userId) ? connectionString : "***");
                SdkLogger.Debug($"Executing QVX_GENERIC_COMMAND (JsonRequest, {method}) for connection string {connstr}.", engineCallContext);

                CommandRegistration registration = null;
                IConnectorCommand command = null;

                // TryGetValue leaves registration null for an unknown method, so that case takes
                // the branch below instead of throwing.
                commandMap.TryGetValue(method, out registration);
                if (registration == null)
                {
                    var errorMessage = $"No command registered for method '{method}'.";
                    SdkLogger.Error($"JsonRequestHandlerBase.HandleJsonRequest(), {errorMessage}. ", engineCallContext, null);
                    response = new Info(errorMessage, false);
                }
                else
                {
                    command = registration.Command;

                    if (command == null)
                    {
                        var errorMessage = $"Unknown command name '{method}'.";
                        SdkLogger.Error($"JsonRequestHandlerBase.HandleJsonRequest(), {errorMessage}. ", engineCallContext, null);
                        response = new Info(errorMessage, false);
                    }
                    else
                    {
                        SdkLogger.Debug($"JsonRequestHandlerBase.HandleJsonRequest(), Executing {command.GetType().Name}...", engineCallContext);
                        // Credentials arrive encoded and are decoded only when present; empty ones
                        // reach the parameters factory as null, not as empty strings.
                        var decodedUserId = string.IsNullOrEmpty(userId) ? null : IxroRa.Qvx.QvxLibrary.ConnectionStringParser.Decode(userId);
                        var decodedPassword = string.IsNullOrEmpty(password) ? null : IxroRa.Qvx.QvxLibrary.ConnectionStringParser.Decode(password);
                        var parameters = registration.ParametersFactory.Create(connectionString, decodedUserId, decodedPassword, userParameters);
                        response = command.Execute(new CommandContext(clientSessionId, engineCallContext), parameters);

                        if (response.Success == true)
                        {
                            SdkLogger.Debug($"JsonRequestHandlerBase.HandleJsonRequest(), Executed {command.GetType().Name} successfully.", engineCallContext);
                        }
                        else
                        {
                            SdkLogger.Warn($"JsonRequestHandlerBase.HandleJsonRequest(), Executed {command.GetType().Name} with failure, internalError={response.InternalError}.", engineCallContext);
                        }
                    }
                    response.SessionId = engineCallContext.ClientSessionId;
                }
            }
            catch (InvalidConnectAndSelectException ex)
            {
                // A Reason of None counts as an internal error; any specific reason is treated as
                // a user-facing problem.
                response = ProcessCommandExecuteException(method, ex, ex.Reason == InvalidConnectAndSelectReason.None, engineCallContext);
            }
            catch (DataSourceException ex)
            {
                response = ProcessCommandExecuteException(method, ex, false, engineCallContext);
            }
            catch (UserNotificationException ex)
            {
                response = ProcessCommandExecuteException(method, ex, false, engineCallContext);
            }
            catch (Exception ex)
            {
                response = ProcessCommandExecuteException(method, ex, true, engineCallContext);
            }
            return response;
        }

        public CommandRegistration GetCommand(string commandName)
        {
            return commandMap.ContainsKey(commandName) ? commandMap[commandName] : null;
        }

        private Info ProcessCommandExecuteException(string method, Exception ex, bool internalError, IxroRa.Qvx.QvxLibrary.EngineCallContext engineCallContext)
        {
            SdkLogger.Error($"Error in HandleJsonRequest for method={method}, exception={ex.GetType().Name}, error={ex.Message}, internalError={internalError}", engineCallContext, ex.GetBaseException());
            // GetBaseException returns the innermost exception, so a wrapped error such as
            // JsonParserException shows its inner message, while DetailMessage comes from the
            // outer exception.
            return new Info(WebMessagesUtils.PrepareWebMessage(ex.GetBaseException().Message), (ex as UserNotificationException)?.DetailMessage, false, internalError);
        }

        /// <summary>
        /// Reads the comma-separated DebugLaunchCommands app setting and returns true on an exact
        /// entry match; entries are not trimmed, so "A, B" matches "A" but not "B". Configuration
        /// errors yield false.
        /// </summary>
        private bool LaunchDebuggerForCommand(string commandName)
        {
            bool retVal = false;
            try
            {
                var debugLaunchCommands = ConfigurationManager.AppSettings.Get("DebugLaunchCommands");
                if (!string.IsNullOrWhiteSpace(debugLaunchCommands))
                {
                    retVal = debugLaunchCommands.Split(new char[] {','}, StringSplitOptions.RemoveEmptyEntries)
                        .Contains(commandName);
                }
            }
            catch (Exception)
            {
                // ignore errors
            }
            return retVal;
        }

        /// <summary>
        /// When replace is false or the key is new, Dictionary.Add is used, so registering an
        /// existing key without replace throws ArgumentException.
        /// </summary>
        protected void RegisterCommand(string commandKey, IConnectorCommand commandInstance, ICommandParametersFactory parametersFactory, bool replace = false)
        {
            var registration = new CommandRegistration(commandInstance, parametersFactory);
            if (replace && commandMap.ContainsKey(commandKey))
            {
                commandMap[commandKey] = registration;
            }
            else
            {
                commandMap.Add(commandKey, registration);
            }
        }

        private void SetLogCredentials()
        {
            var setting = Environment.GetEnvironmentVariable("LOG_USER_CREDENTIALS");
            logUserCredentials = string.IsNullOrWhiteSpace(setting) ? string.Empty : setting;
        }

        /// <summary>
        /// True when the setting equals the caller's user id exactly or is "*"; e.g. setting "u1"
        /// logs full strings for userId "u1" only.
        /// </summary>
        private bool LogCredentials(string userId)
        {
            return !string.IsNullOrWhiteSpace(logUserCredentials) && (logUserCredentials == userId || logUserCredentials == "*");
        }
    }
}
