namespace IxroRa.Qvx.QvxLibrary
{
    using System;
    using Garvovex.Proto;
    using Grpc.Core;

    /// <summary>
    /// The connection data of a file transfer request, as the client sent it.
    /// </summary>
    public class GrpcRawConnectionInfo
    {
        public string ConnectionString { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
    }

    public static class GrpcServiceUtils
    {
        /// <summary>
        /// The engine's ids of a data request: the reload id and user of its session info, and a new request guid.
        /// </summary>
        public static EngineCallContext GetEngineCallContext(DataRequest dataRequest, ServerCallContext context)
        {
            return new EngineCallContext
            {
                ReloadId = dataRequest.SessionInfo?.ReloadId,
                UserId = dataRequest.SessionInfo?.User,
                RequestGuid = Guid.NewGuid().ToString()
            };
        }

        public static GrpcRawConnectionInfo GetConnectionInfoFromRequest(ConnectionInfo setup)
        {
            return new GrpcRawConnectionInfo { ConnectionString = setup.ConnectionString, User = setup.User, Password = setup.Password };
        }
    }
}
