/*
 * Pairs a file hosting provider with a job type; both are set at construction and can be changed
 * only inside this assembly.
 */
using Garvovex.Connectors.SDK.Common.Source;

namespace Garvovex.Connectors.SDK.Common.Utilities
{
    internal class FileHostingJobInfo
    {
        internal FileHostingJobInfo(IFileHostingProviderSource provider, FileHostingJobType jobType)
        {
            Provider = provider;
            JobType = jobType;
        }

        public IFileHostingProviderSource Provider { get; internal set; }
        public FileHostingJobType JobType { get; internal set; }
    }
}
