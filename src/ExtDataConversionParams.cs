using System.Collections.Generic;

namespace RecordImporter
{
    /// <summary>
    /// Used to indicate any mapped fields that must be included in the output file.
    /// </summary>
    public class ExtDataConversionParams
    {
        /// <summary>
        /// These are external field names that are added to the output even when they are not
        /// otherwise mapped.
        /// </summary>
        public IList<string> AdditionalFields { get; set; }
        public string OutputFolderPath { get; set; }
        public string OutputFileName { get; set; }
    }
}
