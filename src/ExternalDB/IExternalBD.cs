/*
 * Contract for an external database: record-name lookup for a call, query checking, connection
 * checking and closing.
 */
using Brimero.Models.Backend;

namespace Brimero.Src.ExternalDB
{
    interface IExternalBD
    {
        string SearchRecordName(NewCallModel newCallModel, ConnectedCallModel connectedCall, string externalLineName);
        string CheckSQLQuery(string query);
        void Close();
        void CheckConnection();
    }
}
