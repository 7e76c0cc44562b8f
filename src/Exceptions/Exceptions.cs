/*
 * MappingException marks a value absent from the configured mappings; ResponseException carries
 * why an Omnia insert failed.
 */
using System;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Exceptions
{
    public class MappingException : Exception
    {
        public MappingException(string message) : base(message) { }
    }

    public class ResponseException : Exception
    {
        public ResponseException(string message, Exception innerException = null) : base(message, innerException) { }
    }
}
