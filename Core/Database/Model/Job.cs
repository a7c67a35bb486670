/*
 * Persisted record of a job's project, terminal, user, accounting data and state.
 */
namespace Core.Database.Model;

public class Job
{
    public int Id { get; set; }
    public int ProjectId { get; set; }
    public string TerminalId { get; set; }
    public int UserId { get; set; }
    public string Accounting { get; set; }
    public JobState State { get; set; }
}
