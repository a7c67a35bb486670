/*
 * Job lifecycle states, from Uninitialized at zero to Finished at two.
 */
namespace Core.Database.Model
{
    public enum JobState
    {
        Uninitialized = 0,
        Started = 1,
        Finished = 2
    }
}
