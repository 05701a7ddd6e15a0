namespace Garvovex.Connectors.SDK.Common
{
    /// <summary>
    /// Provides enum representing the standard log4net appenders.
    /// </summary>
    public enum StandardL4NAppenders
    {
        /// <summary>
        /// Qvx Csv Appender
        /// </summary>
        QvxCsv,

        /// <summary>
        /// Qvx Csv NoLF Appender
        /// </summary>
        QvxCsvNoLF,

        /// <summary>
        /// Qvx Console Appender
        /// </summary>
        QvxConsole
    }
}
