/*
 * SQLite row for one stored document, keyed by an auto-incrementing integer Id and also carrying a
 * Guid Key, the raw content, metadata and unlock options.
 */
using SQLite;
using System;

namespace RalvoTo.Xwc.Core.Models.Entity
{
    public class KeyValueDocStore
    {
        public DateTime CreateDate { get; set; }
        public string DataType { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// Because of AutoIncrement, the database assigns Id on insert.
        /// </summary>
        [PrimaryKey]
        [AutoIncrement]
        public int Id { get; set; }
        public Guid Key { get; set; }
        public string Metadata { get; set; }
        public DateTime? ModifiedDate { get; set; }
        public string Raw { get; set; }
        public string UniqueName { get; set; }
        public bool UseBiometrics { get; set; }
        public string UsePinCode { get; set; }
    }
}
