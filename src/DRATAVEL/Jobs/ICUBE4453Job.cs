using System.Threading.Tasks;

namespace DRATAVEL.Jobs
{
    /// <summary>
    /// A job the CUBE job manager runs for a job row fetched from the database; the row's job type
    /// names the class.
    /// </summary>
    public interface ICUBE4453Job
    {
        Task Execute(JobContext jc);
    }
}
