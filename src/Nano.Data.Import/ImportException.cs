/*
 * Exception type for import failures, carrying only a message.
 */
using System;

namespace Nano.Data.Import
{
    public class ImportException : Exception
    {
        public ImportException(string message) : base(message)
        {
        }
    }
}
