/*
 * Wraps a call so that any exception it throws is logged as an error with the given name and then
 * rethrown unchanged. Four overloads cover void and value-returning calls, each in a synchronous
 * and an awaited form, and all of them log through one private method on the injected NLog logger.
 */
using System;
using System.Threading.Tasks;

using NLog;

namespace Nibelung.CPD.Internal
{
    /// <summary>
    /// Runs an action; when it throws, logs the exception as an error under the given name and
    /// rethrows it unchanged.
    /// </summary>
    internal sealed class ActionLogHelper
    {
        private readonly Logger _logger;

        public ActionLogHelper(Logger logger)
        {
            // A null logger fails here, at construction, rather than on the first logged
            // exception.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public void ActionLogException(Action action, string name)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                LogException(e, name);
                // A bare throw keeps the original stack trace, so the caller sees the exception as
                // if it had not been wrapped.
                throw;
            }
        }

        public T ActionLogException<T>(Func<T> func, string name)
        {
            try
            {
                return func();
            }
            catch (Exception e)
            {
                LogException(e, name);
                throw;
            }
        }

        public async Task ActionLogExceptionAsync(Func<Task> func, string name)
        {
            try
            {
                // The await sits inside the try so that a fault in the returned task reaches the
                // catch, not only an exception thrown while starting it.
                await func().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                LogException(e, name);
                throw;
            }
        }

        public async Task<T> ActionLogExceptionAsync<T>(Func<Task<T>> func, string name)
        {
            try
            {
                return await func().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                LogException(e, name);
                throw;
            }
        }

        private void LogException(Exception e, string name) => _logger.Error(e, "Exception in {0} : {1}", name, e.Message);
    }
}
