/*
 * Exception type with only a parameterless constructor, so it carries no custom message.
 */
namespace Fenrilio.Compression.exceptions
{
    using System;

    public class FileNotFoundException : Exception
    {
        public FileNotFoundException() : base() { }
    }
}
