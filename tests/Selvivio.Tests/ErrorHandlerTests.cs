namespace Selvivio.Tests
{
    using Xunit;

    /// <summary>
    /// Tests of <see cref="ErrorHandler.Handle"/>, which every native call of both APIs goes through.
    /// </summary>
    public class ErrorHandlerTests
    {
        /// <summary>
        /// CM_SUCCESS returns without an exception.
        /// </summary>
        [Fact]
        public void SuccessReturns()
        {
            ErrorHandler.Handle(ReturnCode.CM_SUCCESS);
        }

        /// <summary>
        /// Every failing code throws a NativeException that carries the code and its own message.
        /// </summary>
        [Fact]
        public void FailingCodesThrowWithTheirCodeAndMessage()
        {
            var messages = new (ReturnCode, string)[]
            {
                (ReturnCode.CM_ERROR, "selvivio Error"),
                (ReturnCode.CM_FILE_DOES_NOT_EXIST, "File not found"),
                (ReturnCode.CM_INVALID_ARGUMENT, "Invalid Argument"),
                (ReturnCode.CM_INVALID_ACTIVATION_KEY, "Invalid Activation Key"),
                (ReturnCode.CM_TIMEOUT, "Timeout occured"),
                (ReturnCode.CM_ACTIVATION_FAILED, "Activation failed"),
                (ReturnCode.CM_CLOUD_TRACKING_UNAVAILABLE, "Cloud tracking is unavailable"),
                (ReturnCode.CM_NOT_IMPLEMENTED, "Method is not implemented"),
            };
            foreach (var (code, message) in messages)
            {
                NativeException exception = Assert.Throws<NativeException>(() => ErrorHandler.Handle(code));
                Assert.Equal(code, exception.ReturnCode);
                Assert.Equal(message, exception.Message);
            }
        }

        /// <summary>
        /// A value outside the enum falls to the generic message, with an empty name.
        /// </summary>
        [Fact]
        public void UnknownCodeGetsTheGenericMessage()
        {
            NativeException exception = Assert.Throws<NativeException>(() => ErrorHandler.Handle((ReturnCode)99));
            Assert.Equal((ReturnCode)99, exception.ReturnCode);
            Assert.Equal("No C# handler provided for error code ", exception.Message);
        }
    }
}
