using System.Runtime.Serialization;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    /// <summary>
    /// Command parameters for evaluate property change command
    /// </summary>
    [DataContract]
    public class EvaluatePropertyChangeCommandParameters : CommandParametersBase
    {
        /// <summary>
        /// Initializes an instance of <see cref="Garvovex.Connectors.SDK.Common.Commands.EvaluatePropertyChangeCommandParameters"/>
        /// </summary>
        /// <param name="connectionStringJson">Connection string as JSON</param>        
        /// <param name="userId">User id</param>
        /// <param name="credentialsConnectionString">Credentials connection string</param>
        /// <param name="evaluatingPropertyName">Name of a property that should be evaluated</param>
        /// <param name="changedPropertyName">Name of the property that affected change. Can be the same as the evaluating property</param>
        /// <param name="controllerType">Controller type. Can be connection or Select. It will affect rules that will be applied</param>
        public EvaluatePropertyChangeCommandParameters(
            string connectionStringJson, 
            string userId, 
            string credentialsConnectionString,
            string evaluatingPropertyName,
            string changedPropertyName,
            string controllerType)
            : base(connectionStringJson, userId, credentialsConnectionString)
        {
            // Only "select", in any case, picks the select controller. Any other value, including
            // null, uses the connection controller.
            this.ControllerType = controllerType;
            this.EvaluatingPropertyName = evaluatingPropertyName;
            this.ChangedPropertyName = changedPropertyName;
        }

        /// <summary>
        /// Name of a property that should be evaluated
        /// </summary>
        [DataMember(Name = "evaluatingPropertyName")]
        public string EvaluatingPropertyName { get; private set; }

        /// <summary>
        /// Name of the property that affected change. Can be the same as the evaluating property
        /// </summary>
        [DataMember(Name = "changedPropertyName")]
        public string ChangedPropertyName { get; private set; }

        /// <summary>
        /// Controller type. Can be connection or Select. It will affect rules that will be applied
        /// </summary>
        [DataMember(Name = "controllerType")]
        public string ControllerType { get; private set; }
    }
}
