/*
 * Holds one scheduled unit of work: an integer id, a run time stored as Unix seconds, and the
 * action to run. Either constructor can be used, and the DateTime constructor converts its
 * argument to Unix seconds.
 */
namespace Cytebex.Platform.Background
{
    public class BackgroundTask
    {
        public int Id
        {
            get;
            set;
        }
        public long Scheduled
        {
            get;
            set;
        }
        public Action Task
        {
            get;
            set;
        }

        public BackgroundTask(int id, long scheduled, Action task)
        {
            Id = id;
            Scheduled = scheduled;
            Task = task;
        }

        public BackgroundTask(int id, DateTime scheduled, Action task)
        {
            Id = id;
            // A DateTimeOffset built from a DateTime takes its offset from the Kind: Utc values
            // get offset zero, while Local and Unspecified values are read as local time. The
            // value is then converted to whole Unix seconds, so any fractional second is dropped.
            Scheduled = new DateTimeOffset(scheduled).ToUnixTimeSeconds();
            Task = task;
        }
    }
}
