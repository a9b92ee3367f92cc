using System;
using System.Collections.Generic;

namespace JalneLia.Models.Interfaces
{
    /// <summary>
    /// The catalog database the updater reads its nodes from.
    /// </summary>
    public interface IUpdaterDatabase : IDisposable
    {
        void Initialize(IRemoteFile i_File);

        IList<T> ReadAll<T>() where T : IDataModel;
    }
}
