using System.Collections.Generic;

namespace RalriNex
{
    /// <summary>
    /// A local file and its name in the bucket, as sent to and read from the account server.
    /// </summary>
    public class ObjectEntry
    {
        public string localname { get; set; }
        public string remotename { get; set; }
    }

    public class ListPayload
    {
        public List<ObjectEntry> list { get; set; }
    }

    public class ListResponse
    {
        public string status { get; set; }
        public List<ObjectEntry> records { get; set; }
        public long startat { get; set; }
        public bool IsTruncated { get; set; }
    }
}
