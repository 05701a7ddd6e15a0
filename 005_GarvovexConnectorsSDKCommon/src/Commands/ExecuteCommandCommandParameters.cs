using System.Runtime.Serialization;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    /// <summary>
    /// Command parameters for execute command command
    /// </summary>
    [DataContract]
    public class ExecuteCommandCommandParameters : CommandParametersBase
    {
        /// <summary>
        /// Initializes an instance of <see cref="Garvovex.Connectors.SDK.Common.Commands.ExecuteCommandCommandParameters"/>
        /// </summary>
        /// <param name="connectionString">Connection string</param>
        /// <param name="userId">User id</param>
        /// <param name="credentialsConnectionString">Credentials connection string</param>
        /// <param name="commandId">Id of a command that should be executed</param>
        /// <param name="controllerType">Identifies editor that the command is executed from</param>
        /// <param name="secondaryParameter">Additional parameter containing data such as selected connection property name</param>
        public ExecuteCommandCommandParameters(
            string connectionString, 
            string userId, 
            string credentialsConnectionString,
            string commandId,
            string controllerType,
            string secondaryParameter
        ) : base(connectionString, userId, credentialsConnectionString)
        {
            // The values are stored unvalidated. The secondary parameter's meaning depends on the
            // command id.
            this.CommandId = commandId;
            this.ControllerType = controllerType;
            this.SecondaryParameter = secondaryParameter;
        }

        /// <summary>
        /// Id of a command that should be executed
        /// </summary>
        [DataMember(Name = "commandId")]
        public string CommandId { get; private set; }

        /// <summary>
        /// Identifies editor that the command is executed from
        /// </summary>
        [DataMember(Name = "controllerType")]
        public string ControllerType { get; private set; }

        /// <summary>
        /// Additional parameter containing data such as selected connection property name
        /// </summary>
        [DataMember(Name = "secondaryParameter")]
        public string SecondaryParameter { get; private set; }
    }
}
