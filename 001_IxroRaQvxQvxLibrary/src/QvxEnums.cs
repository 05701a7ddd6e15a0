namespace IxroRa.Qvx.QvxLibrary
{
    /// <summary>
    /// Commands of the command pipe; they travel by name.
    /// </summary>
    public enum QvxCommand
    {
        QVX_CONNECT,
        QVX_DISCONNECT,
        QVX_TERMINATE,
        QVX_EDIT_CONNECT,
        QVX_EDIT_SELECT,
        QVX_EXECUTE,
        QVX_PROGRESS,
        QVX_ABORT,
        QVX_GENERIC_COMMAND,
        QVX_GET_EXECUTE_ERROR,
        QVX_EXECUTE_STANDALONE,
        // The standalone request is made as QVX_EXECUTE_STANDALONE and handled as QVX_STANDALONE: one command.
        QVX_STANDALONE = QVX_EXECUTE_STANDALONE,
        QVX_TEST_CONNECTION,
        QVX_GET_TABLES,
        QVX_CONNECT_AND_SELECT,
        QVX_EXTRACT_QUERY
    }

    /// <summary>
    /// Results of a request; QVX_OK is 0, so it doubles as a process exit code.
    /// </summary>
    public enum QvxResult
    {
        QVX_OK = 0,
        QVX_UNEXPECTED_COMMAND,
        QVX_UNSUPPORTED,
        QVX_MALFORMED_QUERY,
        QVX_EXECUTION_FAILED,
        QVX_DISCONNECTED,
        QVX_TABLE_NOT_FOUND,
        QVX_OUT_OF_MEMORY,
        QVX_UNKNOWN_ERROR
    }

    public enum QvxFieldType
    {
        QVX_SIGNED_INTEGER,
        QVX_UNSIGNED_INTEGER,
        QVX_IEEE_REAL,
        QVX_TEXT,
        QVX_QV_DUAL,
        QVX_SIGNED_LONG,
        QVX_SIGNED_SHORT,
        QVX_SIGNED_BYTE,
        QVX_INTEGER,
        QVX_UNKNOWN,
        QVX_DATE_DUAL
    }

    public enum QvxFieldExtent
    {
        QVX_FIX,
        QVX_COUNTED,
        QVX_NULL_TERMINATE,
        QVX_QV_SPECIAL,
        QVX_DICTIONARY,
        QVX_NULL_FLAG_SUPPRESS_DATA_AND_DICTIONARY
    }

    /// <summary>
    /// Every column is written with a null indicator byte and no value when null: one layout under two names.
    /// </summary>
    public enum QvxNullRepresentation
    {
        QVX_NULL_FLAG_SUPPRESS_DATA,
        QVUNULLFLAG = QVX_NULL_FLAG_SUPPRESS_DATA
    }

    public enum FieldAttrType
    {
        UNKNOWN,
        ASCII,
        INTEGER,
        REAL,
        MONEY,
        DATE,
        TIME,
        TIMESTAMP,
        INTERVAL
    }

    public enum ExecuteState
    {
        NotStarted,
        Initialising,
        IntializeConnection,
        GettingTableHeaders,
        SendingTableHeaders,
        TableHeadersSent,
        GettingRows,
        RowsSent,
        Complete
    }

    public enum ExecuteResult
    {
        Incomplete,
        Success,
        Error,
        Cancelled,
        Rejected
    }
}
