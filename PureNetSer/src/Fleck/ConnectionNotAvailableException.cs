/*
 * Exception type carrying an optional message and inner exception for a connection that is not
 * available.
 */
using System;

namespace Fleck {
    public class ConnectionNotAvailableException : Exception {
        public ConnectionNotAvailableException() {        
        }

        public ConnectionNotAvailableException(string message) : base(message) {
            
        }

        public ConnectionNotAvailableException(string message, Exception innerException) : base(message, innerException) {
            
        }
    }
}
