/*
 * Enumerations for step execution options, message encodings, message sort keys and sort
 * direction. Only ExecutionFlags is a bit set, with power-of-two values combined with OR.
 */
using System;

namespace Flower.Workflow
{
    [Flags]
    public enum ExecutionFlags
    {
        None = 0,
        NoTransaction = 1,
        DontSave = 2,
        DontRetry = 4
    }

    public enum MessageFormat
    {
        TextXml = 0,
        BinXml = 1,
        GZipXml = 2,
        Json = 3
    }

    public enum MessageProperty
    {
        Default = 0,
        Name = 1,
        UpdatedOn = 2,
        CreatedOn = 3
    }

    public enum SortOrder
    {
        Asc,
        Desc
    }
}
