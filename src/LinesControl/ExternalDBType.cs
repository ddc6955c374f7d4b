namespace Brimero.LinesControl
{
    /// <summary>
    /// The record.type values of the local database: 1 mssql, 2 mysql, 3 postgreSQL.
    /// </summary>
    public enum ExternalDBType
    {
        MSSQL = 1,
        MySQL = 2,
        PostgreSQL = 3
    }
}
