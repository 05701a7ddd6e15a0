using System.Runtime.Serialization;

namespace Garvovex.Connectors.SDK.Common.Metadata
{
    /// <summary>
    /// Provides an interface for a notification shown to the user.
    /// </summary>
    public interface IUserNotificationInfo
    {
        /// <summary>
        /// Title of the notification.
        /// </summary>
        [DataMember(Name = "title")]
        string Title { get; }

        /// <summary>
        /// Description of the notification.
        /// </summary>
        [DataMember(Name = "description")]
        string Description { get; }
    }
}
