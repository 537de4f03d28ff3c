using NLog;

namespace Nibelung.CPD.Internal
{
    internal static class ApiLoggingHelpers
    {
        /// <summary>
        /// Writes one debug line naming the API call.
        /// </summary>
        public static void LogApiCall(Logger logger, string call) => logger.Debug("API call: {0}", call);
    }
}
