/*
 * Maps each job operation onto a Caller request to a fixed job endpoint. Updates and deletes
 * discard the reply, while GetJobs sends the sender string as its JSON payload.
 */
using FennoNo.RogerClient.Application.Shared;

namespace FennoNo.RogerClient.IPCClient.RequestResponse;

internal class JobCaller : Caller, IJobCaller
{
    public JobCaller(TcpClient tcpClient)
        : base(tcpClient)
    {
    }

    public List<Job> GetJobs(string sender)
    {
        return Call<List<Job>>("job/getJobs", sender);
    }

    public void UpdateJobs(IEnumerable<Job> updatedJobs)
    {
        Call<object>("job/updateJobs", updatedJobs);
    }

    public void DeleteJob(Job deleteJob)
    {
        Call<object>("job/deleteJob", deleteJob);
    }
}
