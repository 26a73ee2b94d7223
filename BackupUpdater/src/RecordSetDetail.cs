using System.Collections.Generic;

namespace Backup_Updater
{
    /// <summary>
    /// One column and its value as text; the outer detail holds the rows a query returned.
    /// </summary>
    public class RecordSetDetail
    {
        public string Column { get; set; }
        public string Data { get; set; }
        public List<RecordSetDetail> records { get; set; }
    }
}
