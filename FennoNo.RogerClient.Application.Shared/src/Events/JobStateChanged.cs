/*
 * Reports a job together with the state it held before the change.
 */
using FennoNo.RogerClient.Application.Shared.Models;

namespace FennoNo.RogerClient.Application.Shared.Events
{
    public class JobStateChanged
    {
        public JobStateChanged(JobState oldState, Job job)
        {
            OldState = oldState;
            Job = job;
        }

        public JobState OldState { get; }
        public Job Job { get; }
    }
}
