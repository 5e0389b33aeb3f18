/*
 * Turns native return codes into exceptions: ErrorHandler.Handle maps each known failure code to a
 * NativeException carrying that code, and the exception types print their message to the console
 * as they are built.
 */
namespace Selvivio
{
    using System;

    /// <summary>
    /// Inside this namespace this type hides System.Exception, so an unqualified throw new
    /// Exception elsewhere in the namespace creates this type.
    /// </summary>
    public class Exception : System.Exception
    {
        public Exception()
        {
        }

        /// <summary>
        /// Every message-taking constructor, including those NativeException chains into, writes
        /// the message to the console before the exception is thrown.
        /// </summary>
        public Exception(string message)
            : base(message)
        {
            Console.WriteLine(message);
        }

        public Exception(string message, System.Exception inner)
            : base(message, inner)
        {
            Console.WriteLine(message);
        }
    }

    public class NativeException : Exception
    {
        /// <summary>
        /// Only the (message, returnCode) constructor sets this; the other constructors leave it at
        /// CM_SUCCESS, the zero value.
        /// </summary>
        public ReturnCode ReturnCode { get; }

        public NativeException()
        {
        }

        public NativeException(string message)
            : base(message)
        {
        }

        public NativeException(string message, System.Exception inner)
            : base(message, inner)
        {
        }

        public NativeException(string message, ReturnCode returnCode)
            : base(message)
        {
            ReturnCode = returnCode;
        }
    }

    public static class ErrorHandler
    {
        /// <summary>
        /// Returns normally only for CM_SUCCESS; wrapper methods call it right after a native call
        /// so a failure throws before the out-parameters are read.
        /// </summary>
        public static void Handle(ReturnCode returnCode)
        {
            // Success must be checked first, since every other path throws.
            if (returnCode == ReturnCode.CM_SUCCESS)
            {
                return;
            }
            else
            {
                if (returnCode == ReturnCode.CM_ERROR)
                {
                    throw new NativeException(
                        "selvivio Error", returnCode);
                }

                if (returnCode == ReturnCode.CM_FILE_DOES_NOT_EXIST)
                {
                    throw new NativeException(
                        "File not found", returnCode);
                }

                if (returnCode == ReturnCode.CM_INVALID_ARGUMENT)
                {
                    throw new NativeException(
                       "Invalid Argument", returnCode);
                }

                if (returnCode == ReturnCode.CM_INVALID_ACTIVATION_KEY)
                {
                    throw new NativeException(
                        "Invalid Activation Key", returnCode);
                }

                if (returnCode == ReturnCode.CM_TIMEOUT)
                {
                    throw new NativeException(
                        "Timeout occured", returnCode
                        );
                }

                if (returnCode == ReturnCode.CM_ACTIVATION_FAILED)
                {
                    throw new NativeException(
                        "Activation failed", returnCode
                        );
                }

                if (returnCode == ReturnCode.CM_CLOUD_TRACKING_UNAVAILABLE)
                {
                    throw new NativeException(
                        "Cloud tracking is unavailable", returnCode
                        );
                }

                if (returnCode == ReturnCode.CM_NOT_IMPLEMENTED)
                {
                    throw new NativeException(
                        "Method is not implemented", returnCode
                        );
                }
                else
                {
                    // Reached by any code not matched above; for a value outside the enum
                    // Enum.GetName returns null, which string.Format renders as an empty name.
                    throw new NativeException(string.Format(
                        "No C# handler provided for error code {0}",
                        Enum.GetName(typeof(ReturnCode), returnCode)),
                        returnCode);
                }
            }
        }
    }
}
