using System.Collections.Generic;
using System.Data;

namespace TelraLin.DataManager
{
    public interface IFileParser
    {
        /// <summary>
        /// Returns the records of the file sourceFileFullName as tables; the sequence may be lazy.
        /// </summary>
        IEnumerable<DataTable> GetFileData(string sourceFileFullName);
    }
}
