namespace RalriNex
{
    /// <summary>
    /// One row of the snapshots table.
    /// </summary>
    public class BackupItem
    {
        private string guid;
        private string volume;

        public BackupItem(string guid, string volume)
        {
            this.guid = guid;
            this.volume = volume;
        }

        public string getid()
        {
            return guid;
        }

        public string getdrive()
        {
            return volume;
        }
    }
}
