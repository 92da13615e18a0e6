/*
 * Thrown when stat weights, capped weights or caps break the validation rules, and tagged with
 * INonCriticalException alongside the standard three constructors.
 */
using System;

namespace CyvaRa.Wow
{
    public class InvalidWeightsException : Exception, INonCriticalException
    {
        public InvalidWeightsException()
        {
        }

        public InvalidWeightsException(string message)
            : base(message)
        {
        }

        public InvalidWeightsException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
