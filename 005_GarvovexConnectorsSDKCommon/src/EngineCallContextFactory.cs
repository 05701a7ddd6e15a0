using IxroRa.Qvx.QvxLibrary;

namespace Garvovex.Connectors.SDK.Common
{
    /// <summary>
    /// Builds the engine call context of a request from the context fields the engine sent
    /// with it.
    /// </summary>
    public static class EngineCallContextFactory
    {
        public static EngineCallContext Create(QvxRequest request)
        {
            return new EngineCallContext
            {
                AppId = request.AppId,
                ReloadId = request.ReloadId,
                TenantId = request.TenantId,
                UserId = request.UserId,
                UserIdType = request.UserIdType,
                EngineSessionId = request.EngineSessionId,
                FeatureFlags = request.FeatureFlags,
                RequestGuid = request.RequestGuid
            };
        }
    }
}
