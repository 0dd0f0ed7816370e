namespace PFDataAccessObjects
{
    /// <summary>
    /// The database platforms the providers and PFTableBuilder know. OLEDB, a provider not told
    /// apart by its connection string, comes first: it is the default PFOleDb.DbPlatform keeps.
    /// </summary>
    public enum DatabasePlatform
    {
        OLEDB,
        MSOracle,
        OracleNative,
        MSAccess,
        MSSQLServer,
        SQLServerCE35,
        DB2,
        Sybase,
        SQLAnywhere
    }
}
