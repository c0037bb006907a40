using FennoNo.RogerClient.Application.Shared.Logging;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FennoNo.RogerClient.Agent.Shared.Operations
{
    /// <summary>
	/// Represents command which could be executed.
	/// </summary>
	public abstract class Operation
    {
        private readonly object _lock = new object();
        private readonly ILogger _logger;
        private readonly int _operationTimeoutInMilliseconds;

        public string Name { get; }

        public bool AllowPreventRunOtherOperations { get; set; } = true;
        
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="name">The name of this operation. Should be unique within the controller service this operation belongs to</param>
        /// <param name="logger"></param>
        /// <param name="operationTimeoutInMilliseconds">The timeout of this operation in miliseconds. If timeout is reached, the operation is cancelled. The default would be 10 seconds from the intialization. If 0, no timeout is used.</param>
        protected Operation(string name, ILogger logger, int operationTimeoutInMilliseconds=10000)
        {
            Name = name;
            _logger = logger;
            _operationTimeoutInMilliseconds = operationTimeoutInMilliseconds;
        }
        private string _operationDescriptionToStatusInfoAfterStarted;
        private string _operationDescriptionToStatusInfoDuringInProgress;
        private string _operationDescriptionToStatusInfoAfterFinishedSuccessfully;
        private string _operationDescriptionToStatusInfoAfterFinishedFailed;
        private string _operationDescriptionToStatusInfoWhenFailed;
        private string _operationDescriptionToStatusInfoWhenTimeout;

        public string OperationDescriptionToStatusInfoAfterStarted
        {
            get => _operationDescriptionToStatusInfoAfterStarted;
            set => _operationDescriptionToStatusInfoAfterStarted = value;
        }

        public string OperationDescriptionToStatusInfoDuringInProgress
        {
            get => _operationDescriptionToStatusInfoDuringInProgress;
            set => _operationDescriptionToStatusInfoDuringInProgress = value;
        }

        public string OperationDescriptionToStatusInfoAfterFinishedSuccessfully
        {
            get => _operationDescriptionToStatusInfoAfterFinishedSuccessfully;
            set => _operationDescriptionToStatusInfoAfterFinishedSuccessfully = value;
        }

        public string OperationDescriptionToStatusInfoAfterFinishedFailed
        {
            get => _operationDescriptionToStatusInfoAfterFinishedFailed;
            set => _operationDescriptionToStatusInfoAfterFinishedFailed = value;
        }

        public string OperationDescriptionToStatusInfoWhenFailed
        {
            get => _operationDescriptionToStatusInfoWhenFailed;
            set => _operationDescriptionToStatusInfoWhenFailed = value;
        }

        public string OperationDescriptionToStatusInfoWhenTimeout
        {
            get => _operationDescriptionToStatusInfoWhenTimeout;
            set => _operationDescriptionToStatusInfoWhenTimeout = value;
        }

        public bool AllowRunWhenOtherOperationInProgress { get; set; } = false;

        /// <summary>
        /// True iif this operation is currently in progress
        /// </summary>
        public bool IsInProgress { get; set; } = false;
        /// <summary>
        /// Asynchronously runs the operation, respecting whether the operation is already in progress or not
        /// </summary>
        /// <returns>True if could run, false if the operation is already in progress</returns>
        public async Task<bool> RunAsync()
        {
            // The check and the set happen under the lock so that two callers cannot both start
            // the operation.
            lock (_lock)
            {
                if (IsInProgress)
                {
                    _logger.LogWarning(LogEvents.Operation,"Operation in progress. Command skipped. | Name={Name}", Name);
                    return false;
                }
                else
                {
                    IsInProgress = true;
                }
            }
            // A positive timeout cancels the token after that many milliseconds, so the default
            // 10000 is 10 s. Zero or a negative value means the token is never cancelled by time.
            using var cancel =
                _operationTimeoutInMilliseconds > 0 ?
                    new CancellationTokenSource(_operationTimeoutInMilliseconds) :
                    new CancellationTokenSource();

            // If OperationStarted or the processing throws, the message is replaced by the failed
            // or timeout text in the catch blocks.
            var message = OperationDescriptionToStatusInfoDuringInProgress;
            var success = true;
            try
            {
                OperationStarted?.Invoke(this, new OperationStartedEventArgs(this, message));
                bool result = await ProcessOperationAsync(cancel.Token);
                // A false result still leaves success true for the finished event, which then
                // carries the "finished failed" message.
                message = result
                    ? OperationDescriptionToStatusInfoAfterFinishedSuccessfully
                    : OperationDescriptionToStatusInfoAfterFinishedFailed;
                return result;
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning(LogEvents.Operation, "Operation timeout | Name={Name}", Name);
                message = OperationDescriptionToStatusInfoWhenTimeout;
                success = false;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(LogEvents.Operation, ex, "Operation finished with error | Name={Name}", Name);
                message = OperationDescriptionToStatusInfoWhenFailed;
                success = false;
            }
            finally
            {
                // The in-progress flag is reset before OperationFinished is raised, so a handler
                // can start the operation again. The reset happens outside the lock.
                IsInProgress = false;
                OperationFinished?.Invoke(this, new OperationFinishedEventArgs(this, success, message));
            }

            // Reached only after an exception was caught.
            return false;
        }


        /// <summary>
        /// The processing of the operation. The logic e.g. telling controlled services how to perform what they should
        /// </summary>
        /// <returns></returns>
        protected abstract Task<bool> ProcessOperationAsync(CancellationToken token);

        public event EventHandler<OperationStartedEventArgs> OperationStarted;
        public event EventHandler<OperationFinishedEventArgs> OperationFinished;
    }

}
