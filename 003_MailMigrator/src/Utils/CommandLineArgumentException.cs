/*
 * Raised when the command line names no usable provider or lacks a required argument.
 */
using System;

namespace MailMigrator.Utils
{
    public class CommandLineArgumentException : Exception
    {
        public CommandLineArgumentException(string message)
            : base(message)
        {
        }
    }
}
