using System;

namespace DM.Library.Domain
{
    /// <summary>What a data source reports of itself.</summary>
    public class DataSourceState
    {
        public string Name { get; set; }
        public string State { get; set; }
        public DateTime LastActivity { get; set; }
    }

    /// <summary>One line of the transaction log (TransactionLogFolder).</summary>
    public class TransactionEntry
    {
        public DateTime CreateTime { get; set; }
        public string Source { get; set; }
        public string Name { get; set; }
        public string Data { get; set; }
    }
}
