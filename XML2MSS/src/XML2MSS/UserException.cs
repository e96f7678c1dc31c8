/*
 * Exception type with the three usual constructors: no message, a message, or a message with an
 * inner exception.
 */
using System;

    class UserException : Exception {

        public UserException() {
        }
        public UserException(string message)
            : base(message) {
        }
        public UserException(string message, Exception inner)
            : base(message, inner) {

        }

    }
