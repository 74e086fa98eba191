/*
 * An exception for failed communication with the basket. Its four constructors pass the message,
 * the inner exception or the serialization data straight to Exception. The class is internal to
 * its assembly.
 */
using System;
using System.Runtime.Serialization;
namespace AlteTra
{
    [Serializable]
    class UnableToCommunicateWithBasketException : Exception
    {
        public UnableToCommunicateWithBasketException()
        {
        }

        public UnableToCommunicateWithBasketException(string message) : base(message)
        {
        }

        public UnableToCommunicateWithBasketException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected UnableToCommunicateWithBasketException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
